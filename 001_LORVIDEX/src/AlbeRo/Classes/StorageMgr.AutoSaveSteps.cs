/*
 * Runs the auto-save steps: it creates a patient and announces it, saves an image that waits on a
 * trial subject, saves an image that is ready, and gathers facts for the unsaved-patient retry
 * policy. On the trial path the image and intent are checked first. The core step then records
 * registry state around subject resolution, claims the image id in pendingTrialImageClaims,
 * persists the image and completes the queue entry. Trial results are AutoSaveAttemptResult values
 * that pair a user message with a diagnostic stage string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LORVIDEX.Core.Dicom;
using LORVIDEX.Core.Patients;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Trial;
using AlbeRo;
using AlbeRo.Classes;
using AlbeRo.Entities;
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.Popups;

using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace AlbeRo.Classes;

public partial class StorageMgr
{
    // ───── Auto-save patient creation ─────

    private async Task<string> InsertAutoSavePatientAndAnnounceAsync(Patient createdPatient, string mintReason, AutoSaveCreateGateMetrics gateMetrics)
    {
        // A non-null string is the failure reason and is passed back unchanged, so "Patient Saved"
        // is posted only after the insert succeeds.
        string error = await InsertPatientAutoAsync(createdPatient, mintReason, gateMetrics).ConfigureAwait(false);
        if (error != null)
        {
            return error;
        }
        App.PostActivityMessage(true, "Patient Saved", $"{createdPatient.Firstname} {createdPatient.Lastname}", createdPatient.Id, null);
        // Null tells the caller the insert succeeded.
        return null;
    }


    // ───── Pending trial image persistence ─────

    private async Task<AutoSaveAttemptResult> AutoSavePendingTrialImageAsync(Img img, string originalFileName, PendingTrialSubjectIntent intent = null)
    {
        // When the caller gives no intent, it is looked up by image id. A null image looks up
        // Guid.Empty and is then rejected below.
        intent ??= GetPendingTrialSubjectForImage(img != null ? img.Id : Guid.Empty);
        if (img == null || intent is null)
        {
            return AutoSaveAttemptResult.Pending("Trial autosave intent is missing", "stage=trial-intent-missing");
        }
        // The empty-id case gets its own stage string, so it can be told apart from a missing
        // intent in diagnostics.
        if (img.Id == Guid.Empty)
        {
            return AutoSaveAttemptResult.Pending("Trial autosave image identity is missing", "stage=trial-image-id-missing");
        }
        return await AutoSavePendingTrialImageCoreAsync(img, originalFileName, intent);
    }

    private async Task<AutoSaveAttemptResult> AutoSavePendingTrialImageCoreAsync(Img img, string originalFileName, PendingTrialSubjectIntent intent)
    {
        // When offline, resolution is not attempted. The intent is parked as Pending and the image
        // stays local for a later retry.
        if (!App.IsConnectedToInternet())
        {
            // If the registry write fails, the method returns before the presentation is touched.
            if (!UpdatePendingTrialSubjectState(intent, PendingTrialWorkState.Pending, "Waiting for internet"))
            {
                return AutoSaveAttemptResult.Pending("Trial queue needs attention; new work is paused", "stage=trial-registry-state-write-failed");
            }
            ApplyPendingTrialPresentation(img);
            return AutoSaveAttemptResult.Pending("Waiting for internet; image is safe on this computer", "stage=trial-offline imageId=" + img.Id);
        }

        // The intent is marked Resolving before the network lookup starts. If that write fails, no
        // lookup is made.
        if (!UpdatePendingTrialSubjectState(intent, PendingTrialWorkState.Resolving, null))
        {
            return AutoSaveAttemptResult.Pending("Trial queue needs attention; new work is paused", "stage=trial-registry-resolving-write-failed");
        }

        TrialSubjectResolutionResult resolution = await ResolveTrialSubjectByExactEmrIdAsync(intent);
        if (!resolution.Succeeded)
        {
            // A failed resolution records NeedsReview or Pending. If this state write fails, that
            // outcome replaces the user message, but the presentation is still applied.
            bool stateWritten = UpdatePendingTrialSubjectState(intent,
                resolution.NeedsReview ? PendingTrialWorkState.NeedsReview : PendingTrialWorkState.Pending,
                resolution.Message);
            ApplyPendingTrialPresentation(img);
            string message = !stateWritten
                ? "Trial queue needs attention; new work is paused"
                : resolution.NeedsReview ? "Trial subject needs review" : "Trial autosave is queued for retry";
            return AutoSaveAttemptResult.Pending(message, "stage=trial-patient-resolution message=" + resolution.Message);
        }

        // TryAdd fails when another call already holds this image id, so only one persist per
        // image runs at a time. The claim is taken after resolution, so two calls can both resolve
        // but only one goes on to persist.
        if (!pendingTrialImageClaims.TryAdd(img.Id, 0))
        {
            return AutoSaveAttemptResult.Pending("Trial image is already being processed", "stage=trial-image-claim-held imageId=" + img.Id);
        }

        try
        {
            if (!await PersistPendingTrialImageWithPatientAsync(img, originalFileName, resolution.Patient))
            {
                // The result of this state write is not checked, and a Pending result is returned
                // either way.
                UpdatePendingTrialSubjectState(intent, PendingTrialWorkState.Pending, "Image persistence is still pending.");
                ApplyPendingTrialPresentation(img);
                // Connectivity is checked again, because the persist may have failed when the
                // connection dropped.
                string message = App.IsConnectedToInternet()
                    ? "Trial image is queued for retry"
                    : "Waiting for internet; image is safe on this computer";
                return AutoSaveAttemptResult.Pending(message, "stage=trial-image-persistence-pending imageId=" + img.Id);
            }

            // At this point the image is already persisted, and only the queue completion is left
            // to retry.
            if (!CompletePendingTrialImage(intent, img.Id))
            {
                return AutoSaveAttemptResult.Pending("Image saved; local trial queue finalization will retry", "stage=trial-registry-completion-write-failed imageId=" + img.Id);
            }

            return AutoSaveAttemptResult.Success();
        }
        finally
        {
            // The claim is released on every exit from the try, exceptions included, so later
            // retries can claim the image again.
            pendingTrialImageClaims.TryRemove(img.Id, out _);
        }
    }


    // ───── Auto-save of a ready image ─────

    private async Task<bool> AutoSaveReadyImg(Img img)
    {
        App.LogTelemetry("AutoSaveReadyImg", null, new Dictionary<string, string> { { "imageId", img.Id.ToString() } }, null);
        string towerMessage = "Saving image to " + img.PatientFirstName + " " + img.PatientLastName + "...";
        // Every stage below is recorded against this one stopwatch, which is not restarted between
        // stages.
        var stopwatch = Stopwatch.StartNew();
        App.PostLiveTower(true, towerMessage, false, false);
        RecordAutoSaveStage(img.Id, "asTowerMs", stopwatch);

        bool persisted = await TryPersistImageAndConfirmAsync(img);
        RecordAutoSaveStage(img.Id, "asPersistMs", stopwatch);
        RecordAutoSavePersistUnnamed(img.Id);

        if (!persisted)
        {
            // A failed save marks the image dirty so it is still treated as unsaved.
            img.IsDirty = true;
            // The failure handler is skipped only when recovery was already attempted and the
            // patient match needs review, because that image waits on review rather than on a
            // retry.
            if (!(img.PatientReferenceRecoveryAttempted && img.PatientMatchNeedsReview))
            {
                await HandleAutoSaveFail(App.IsConnectedToInternet() ? "Image persistence did not complete" : "Internet connection is unavailable", false);
            }
            return false;
        }

        img.IsDirty = false;
        await HandleAutoSaveSuccess(img);
        RecordAutoSaveStage(img.Id, "asSuccessUiMs", stopwatch);
        return true;
    }


    // ───── Unsaved patient retry facts ─────

    private async Task<UnsavedPatientRetryPolicy.RecordFacts> BuildUnsavedRecordFactsAsync(Img img, DateTimeOffset createdUtc, DateTimeOffset lastWriteUtc)
    {
        bool knownDevice;
        try
        {
            // If the device check throws, the device is treated as unknown and fact gathering
            // carries on.
            knownDevice = img.ShouldApiAutoSave();
        }
        catch (Exception)
        {
            knownDevice = false;
        }

        // The open patient counts only while the gallery grid page is the current view.
        Patient openPatient = App.aCurrentView == typeof(GalleryGridPage) ? CurrentPatient : null;

        // Several image flags are folded into single facts. PermanentFailureOrParked is true for a
        // permanent failure, a Parked retry state or an unsent demo case. HasDobOrId is true for a
        // nonzero DOB, a non-blank EMR id, or an identity that still needs evidence.
        var facts = new UnsavedPatientRetryPolicy.RecordFacts
        {
            AutoSaveEnabled = App.aAutoSave,
            AutoExportEnabled = App.aAutoExport,
            Ignored = img.ignored,
            PendingTrial = IsPendingTrialImage(img.Id),
            HeldForOpenPatient = img.IsHeldForOpenPatient(),
            PatientMatchNeedsReview = img.PatientMatchNeedsReview,
            PatientReferenceRecoveryAttempted = img.PatientReferenceRecoveryAttempted,
            PermanentFailureOrParked = img.UnassignedAutoSavePermanentFailure ||
                img.UnassignedAutoSaveRetryState == UnsavedAutoSaveRetryPolicy.RetryState.Parked ||
                img.IsUnsentOptosDemoCase,
            CloudRecordCreated = img.UnassignedAutoSaveCloudRecordCreated,
            LastHttpStatus = img.UnassignedAutoSaveLastHttpStatus,
            HasServerReason = !string.IsNullOrEmpty(img.UnassignedAutoSaveLastServerReason),
            KnownDevice = knownDevice,
            HasLastName = !string.IsNullOrEmpty(img.PatientLastName),
            HasFirstName = !string.IsNullOrEmpty(img.PatientFirstName),
            HasDobOrId = img.PatientDob != 0L || !string.IsNullOrWhiteSpace(img.PatientEmrId) || img.PatientIdentityNeedsEvidence,
        };

        // The HD-file check is asynchronous, so it is awaited and set after the initializer.
        facts.HdFilePresent = await TryIsHdFilePresentAsync(img);
        facts.CreatedUtc = createdUtc;
        facts.LastWriteUtc = lastWriteUtc;
        // For example, if the gallery shows patient X and img.PatientId is X, the value is true.
        // On any other page, or with an empty patient id, it is false.
        facts.OpenInGallery = openPatient != null && img.PatientId != Guid.Empty && openPatient.Id == img.PatientId;
        return facts;
    }
}
