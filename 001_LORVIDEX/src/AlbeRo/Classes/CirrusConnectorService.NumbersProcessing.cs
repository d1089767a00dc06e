/*
 * Works out whether one pending measurement map can be posted as an annotation on its archived
 * picture, and returns the result as a NumbersAttempt built by Outcome. ProcessNumbersAsync moves
 * through fixed stages in order: the working-folder check, reading and caching the identity, the
 * patient lookup, probing candidate pictures by SOP instance UID, the existing-annotation check,
 * and the post. It updates a stage label as it goes, so any unexpected exception comes back as
 * "<stage>-failed". Each remote call goes through WithTimeout, which turns a hung call into a
 * TimeoutException. KeepWindowAsync lets a caller await longer work while still calling
 * TouchActivity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Zenlelio;

namespace AlbeRo.Classes
{
    public sealed partial class CirrusConnectorService
    {
        private enum CopyOutcome
        {
            Ok = 0,
            InUse = 1,
            Gone = 2,
            Changed = 3,
            ShareTrouble = 4,
            Failed = 5,
        }

        /// <summary>
        /// Every return in ProcessNumbersAsync picks one of these kinds, and the catch-all handler
        /// also reports any exception not caused by cancellation as Failed.
        /// </summary>
        private enum NumbersOutcomeKind
        {
            Sent = 0,          // map posted on top of its picture
            AlreadyThere = 1,  // a DEVICE_MEASUREMENTS on that picture is there already
            InWorking = 2,     // the map is still in this scan's own working folder
            NotYet = 3,        // the archive does not hold the patient / the map has no
                               // picture in the archive YET — nothing failed, say later
            Unclear = 4,       // the identity reached no chart, or more than one
            ServerNotReady = 5,// Unified has not been deployed to accept the entity
                               // (invalid annotation type) — nothing failed, say later
            Failed = 6,        // any other reason, detail recorded
        }

        /// <summary>
        /// Awaits the work, marking activity on every keepalive tick while the
        /// ceiling has not passed and the caller still needs it.
        /// </summary>
        private async Task<T> KeepWindowAsync<T>(Task<T> work, TimeSpan ceiling, CancellationToken ct,
            Func<bool> needed = null)
        {
            // The ceiling only stops the activity touches; it never stops the wait itself.
            Stopwatch clock = Stopwatch.StartNew();
            // Marking activity once up front covers work that finishes before the first tick.
            TouchActivity();

            // After cancellation the loop stops, but the final await below still waits for the
            // work itself.
            while (!work.IsCompleted && !ct.IsCancellationRequested)
            {
                Task done = await Task.WhenAny(work, Task.Delay(KeepAliveInterval))
                                      .ConfigureAwait(false);
                if (done == work)
                    break;
                // For example, with a 30 s interval and a 2 min ceiling, ticks after 2 min no
                // longer touch activity, yet the loop keeps waiting until the work completes.
                if (clock.Elapsed < ceiling && !ct.IsCancellationRequested
                    && (needed == null || needed()))
                    TouchActivity();
            }
            // Awaiting the work returns its result or rethrows its own exception.
            return await work.ConfigureAwait(false);
        }

        /// <summary>A remote call's own ceiling, inside the attempt's one.</summary>
        private static async Task<T> WithTimeout<T>(Task<T> work, TimeSpan limit, CancellationToken ct)
        {
            // The delay is tied to a linked source so it can end either through the caller's token
            // or through linked.Cancel once the work wins.
            using (CancellationTokenSource linked = CancellationTokenSource
                .CreateLinkedTokenSource(ct))
            {
                Task done = await Task.WhenAny(work, Task.Delay(limit, linked.Token))
                                      .ConfigureAwait(false);
                // If the caller cancels, the delay finishes cancelled and wins the race, so the
                // throw below raises OperationCanceledException instead of a timeout.
                if (done != work)
                {
                    // An abandoned call may still FAIL into the void; this
                    // observer keeps that failure from surfacing as an
                    // unhandled task exception.
                    ct.ThrowIfCancellationRequested();
                    work.ContinueWith(t =>
                    {
                        _ = t.Exception;
                    },
                    TaskContinuationOptions.OnlyOnFaulted);
                    // The limit is cut to whole seconds, so a 2.5 s limit reads "no answer within
                    // 2 s".
                    throw new TimeoutException("no answer within " + (int)limit
                        .TotalSeconds + " s");
                }
                // Stops the pending delay so no timer is left running after a prompt answer.
                linked.Cancel();
                return await work.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns an attempt for every outcome and throws only when the caller's token is
        /// cancelled.
        /// </summary>
        private async Task<NumbersAttempt> ProcessNumbersAsync(CirrusNumbersEntry entry,
            CirrusPatientIdentity identity, CancellationToken ct)
        {
            // UsedKeptIds is true exactly when both kept ids exist, which is also the case in
            // which steps 2-4 are skipped.
            NumbersAttempt attempt = new NumbersAttempt
            {
                ImageId = entry.ImageId,
                CloudPatientId = entry.CloudPatientId,
                UsedKeptIds = entry.ImageId.HasValue && entry.CloudPatientId.HasValue
            };
            // The catch-all handler builds its reason from this label, so a timeout during the
            // patient lookup reports "patient-failed".
            string stage = "working";
            try
            {
                // Step 1: the map is still in this scan's own folder.
                if (!entry.ImageId.HasValue && !string.IsNullOrEmpty(entry.WorkingName)
                    && App.aWorkingFolder != null)
                {
                    // TryGetItemAsync yields null when the name is absent, and in that case
                    // processing goes on to the archive.
                    IStorageItem inWorking = await WithTimeout(
                        App.aWorkingFolder.TryGetItemAsync(entry.WorkingName).AsTask(),
                        WorkingCheckTimeout, ct).ConfigureAwait(false);
                    if (inWorking != null)
                    {
                        return Outcome(attempt, NumbersOutcomeKind.InWorking,
                            "map-still-in-working", null);
                    }
                }

                // Steps 2-4: the patient's identity, and the archive's pictures
                // for that patient — skipped when the ids are already kept.
                if (!entry.ImageId.HasValue || !entry.CloudPatientId.HasValue)
                {
                    stage = "identity";
                    // The header is read only when the caller passed no identity, and the result
                    // is cached under the map's SOP, replacing any earlier entry.
                    if (identity == null)
                    {
                        identity = await ReadNumbersIdentityAsync(entry, ct).ConfigureAwait(false);
                        if (identity == null)
                            return Outcome(attempt, NumbersOutcomeKind.NotYet,
                                "identity-unreadable", "analysis header could not be read");
                        lock (mNumbersLock)
                            mNumbersIdentity[entry.MapSop] = identity;
                    }
                    stage = "patient";
                    CirrusPatientImages found = await WithTimeout(
                        mCloud.FindPatientImagesAsync(identity, ct), NumbersCallTimeout, ct)
                        .ConfigureAwait(false);
                    // The statuses are checked in this order, so any status other than Found,
                    // NotFound or Ambiguous is reported as a missing identity.
                    if (found.Status == CirrusPatientImagesStatus.NotFound)
                        return Outcome(attempt, NumbersOutcomeKind.NotYet,
                            "patient-not-in-unified-yet", null);
                    if (found.Status == CirrusPatientImagesStatus.Ambiguous)
                        return Outcome(attempt, NumbersOutcomeKind.Unclear,
                            "patient-ambiguous", "more than one chart has this patient's ID");
                    if (found.Status != CirrusPatientImagesStatus.Found)
                        return Outcome(attempt, NumbersOutcomeKind.Unclear,
                            "no-identity", "the map carries no patient identity to look up");

                    stage = "map";
                    // This limit caps how many header probes one attempt can make, since each
                    // probe is a separate remote call.
                    const int MapCandidateLimit = 8;
                    List<CloudImageFact> mapCandidates = CirrusPachymetryMeasurements
                        .PickMapCandidates(found.Images,
                            entry.Eye, entry.ScanLocal, MapCandidateLimit);
                    attempt.Candidates = mapCandidates.Count;
                    Guid? mapImage = null;
                    int unreadableProbes = 0;
                    Exception lastUnreadableProbe = null;
                    // Probing is sequential, and the first candidate whose header UID matches is
                    // taken.
                    foreach (CloudImageFact candidate in mapCandidates)
                    {
                        ct.ThrowIfCancellationRequested();
                        DicomImageIdentity probed;
                        try
                        {
                            probed = await WithTimeout(
                                ApiService.Instance.GetDicomImageIdentityAsync(candidate.ImageId, false),
                                NumbersCallTimeout, ct).ConfigureAwait(false);
                        }
                        catch (Exception probeFailure) when (!ct.IsCancellationRequested)
                        {
                            // A probe failure while not cancelled is counted and skipped. A
                            // failure after cancellation escapes to the outer handler, which
                            // rethrows.
                            ++unreadableProbes;
                            lastUnreadableProbe = probeFailure;
                            continue;
                        }
                        // The header UID is trimmed and null counts as empty, but entry.MapSop is
                        // compared as stored, with ordinal case.
                        if (probed != null && string.Equals(
                            (probed.SopInstanceUid ?? string.Empty).Trim(),
                            entry.MapSop,
                            StringComparison.Ordinal))
                        {
                            mapImage = candidate.ImageId;
                            break;
                        }
                    }
                    // Failed is chosen only when every candidate was unreadable. With 3 candidates
                    // and 3 failures the reason is "map-failed"; with 3 candidates, 1 failure and
                    // no match, the result falls to NotYet with "read=2 unreadable=1". With no
                    // candidates at all, the count stays 0 and the result is NotYet.
                    if (!mapImage.HasValue && unreadableProbes > 0
                        && unreadableProbes == mapCandidates.Count)
                    {
                        return Outcome(attempt, NumbersOutcomeKind.Failed,
                            stage + "-failed",
                            "no picture header could be read ("
                                + unreadableProbes + "); " + FailureDetail(lastUnreadableProbe));
                    }
                    if (!mapImage.HasValue)
                    {
                        return Outcome(attempt, NumbersOutcomeKind.NotYet,
                            "map-not-in-unified-yet",
                            "pictures=" + found.Images.Count
                                + " read=" + (mapCandidates.Count - unreadableProbes)
                                + (unreadableProbes > 0
                                    ? " unreadable=" + unreadableProbes
                                        + " (" + FailureDetail(lastUnreadableProbe) + ")"
                                    : string.Empty));
                    }
                    // Storing both ids here means both are set on every path that reaches step 5.
                    attempt.ImageId = mapImage;
                    attempt.CloudPatientId = found.PatientId;
                }

                // Step 5: a DEVICE_MEASUREMENTS already on the picture.
                stage = "annotations";
                List<ImageAnnotationInfo> annotations = await WithTimeout(
                    ApiService.Instance.GetImageAnnotationsAsync(attempt.ImageId.Value,
                        attempt.CloudPatientId.Value), NumbersCallTimeout, ct)
                    .ConfigureAwait(false);
                // A null list is treated as empty, and only the first annotation matching this
                // entry is used.
                ImageAnnotationInfo existing = (annotations ?? new List<ImageAnnotationInfo>())
                    .FirstOrDefault(annotation => IsNumbersAnnotationFor(annotation, entry));
                if (existing != null)
                {
                    // The existing annotation's id is recorded and nothing is posted, so repeated
                    // attempts never add a second copy.
                    attempt.AnnotationId = existing.Id;
                    return Outcome(attempt, NumbersOutcomeKind.AlreadyThere,
                        "already-there", null);
                }

                // Step 6: post the raw entity JSON as the value.
                stage = "save";
                try
                {
                    attempt.AnnotationId = await WithTimeout(
                        ApiService.Instance.PostImageAnnotationAsync(
                            attempt.ImageId.Value, NumbersAnnotationType, entry.Json, null),
                        NumbersCallTimeout, ct).ConfigureAwait(false);
                }
                catch (AnnotationTypeNotAcceptedException)
                {
                    // This outcome is returned only for the type-rejected error. Any other failure
                    // of the post reaches the catch-all handler as "save-failed".
                    return Outcome(attempt, NumbersOutcomeKind.ServerNotReady,
                        "server-not-ready",
                        "Unified answered \"Invalid annotation type.\" (DEVICE_MEASUREMENTS not live); nothing written");
                }
                // The detail reports the JSON's byte count, formatted with invariant culture.
                return Outcome(attempt, NumbersOutcomeKind.Sent, "ok",
                    "bytes=" + LORVIDEX.Core.DeviceMeasurements.DeviceMeasurementsJson
                        .CountBytes(entry.Json).ToString(CultureInfo.InvariantCulture));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's own cancellation escapes. An OperationCanceledException raised
                // while the token is not cancelled is reported as Failed.
                throw;
            }
            catch (Exception ex)
            {
                // For API errors the HTTP status is kept on the attempt alongside the failure
                // detail.
                if (ex is ApiRequestException apiFailure)
                    attempt.HttpStatus = (int)apiFailure.StatusCode;
                return Outcome(attempt, NumbersOutcomeKind.Failed, stage + "-failed",
                    FailureDetail(ex));
            }
        }
    }
}
