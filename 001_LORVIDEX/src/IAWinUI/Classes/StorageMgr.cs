/*
 * Runs one automatic save attempt for an incoming image and always reports the outcome as an
 * AutoSaveAttemptResult (success, failure, pending, waiting or not sent) instead of throwing for
 * validation problems. The image passes through account checks, a pending-trial or demo
 * short-circuit, field fitting and validation, and then patient resolution. A patient is resolved
 * in one of three ways: from a study already attached by reconciliation, by evidence, or by a
 * name/DOB/ID lookup that can create a patient through a keyed gate. Once a patient is settled,
 * the image is optionally exported, written, queued for trial kit work and added to the gallery.
 * ReauthorizeLocalQueueOperationAsync is repeated before each committing phase, so an image moved
 * to another account mid-attempt stops with a pending result.
 */
using LORVIDEX.Core;
using LORVIDEX.Core.Patients;
using LORVIDEX.Core.Trial;
using AlbeRo.Entities;
using Windows.Storage;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics;
using Patient = AlbeRo.Entities.Patient;



namespace AlbeRo.Classes
   {
    public partial class StorageMgr
        {
        /// <summary>
        /// originalFileName feeds the evidence strings and log text, and is also passed on to the
        /// pending-trial path and to field fitting; img is mutated along the way (patient fields,
        /// PatientId, review flags, IsDirty).
        /// </summary>
        private async Task<AutoSaveAttemptResult> AttemptAutoSave(Img img, string originalFileName)
        {
            // The same running stopwatch goes to every RecordAutoSaveStage call without a reset,
            // so each stage is measured from entry into this method.
            var autoSaveStopwatch = Stopwatch.StartNew();

            // A false result reports Pending instead of Failure, and nothing about the image has
            // been changed yet at this point.
            var verifyLocalQueueOperation = await ReauthorizeLocalQueueOperationAsync(
                img,
                "generic-auto-save");
            if (!verifyLocalQueueOperation)
            {
                return AutoSaveAttemptResult.Pending("Image is retained for another account", "stage=local-queue-isolation outcome=quarantined");
            }

            // Images tied to a pending trial subject take their own save path, and none of the
            // checks below run for them.
            var pendingTrialSubject = GetPendingTrialSubjectForImage(img.Id);
            if (pendingTrialSubject != null)
            {
                return await AutoSavePendingTrialImageAsync(
                    img,
                    originalFileName,
                    pendingTrialSubject);
            }

            // A demo case returns NotSent before field fitting, so the logged names and EMR ID are
            // still the values read from the label.
            if (img.IsUnsentOptosDemoCase)
            {
                return AutoSaveAttemptResult.NotSent(
                    "AutoSave: Optos demo case, not sent to Unified",
                    $"stage=optos-demo-case imageId={img.Id} patient={img.PatientFirstName} {img.PatientLastName} emrId={(string.IsNullOrWhiteSpace(img.PatientEmrId) ? "(none)" : img.PatientEmrId)} file={originalFileName}");
            }

            // W4 T0.9.2: preserve the label-sourced EMR/MRN and names before the
            // patient fields are fitted for Unified.
            var labelTrustworthyEmrId = img.PatientEmrId;
            var labelLastName = img.PatientLastName;
            var labelFirstName = img.PatientFirstName;

            // Fitting can rewrite the patient fields on img, so every check below sees the fitted
            // values, while the reconciliation lookup uses the copies taken just above.
            await FitPatientFieldsForUnifiedAsync(img, originalFileName);
            // myErr only carries the message text shared by the logging calls in each failure
            // branch.
            var myErr = "";

            // Device must exist.
            if (img.DeviceId == Guid.Empty)
            {
                // Only the device failure also appends the file name to a third log call; the name
                // and identity failures below post only to the tower and telemetry.
                myErr = "AutoSave: Missing device match";
                App.PostLiveTower(false, myErr, true, false);
                App.LogTelemetry(myErr, null, null, null);
                App.LogSlack(myErr + Environment.NewLine + originalFileName);
                return AutoSaveAttemptResult.Failure(myErr, $"stage=device-match-missing imageId={img.Id} deviceName={(string.IsNullOrWhiteSpace(img.DeviceName) ? "(none)" : img.DeviceName)} file={originalFileName}");
            }

            // IsNullOrEmpty is used here, so a whitespace-only last name passes, whereas the EMR
            // ID check below uses IsNullOrWhiteSpace.
            if (string.IsNullOrEmpty(img.PatientLastName))
            {
                myErr = "AutoSave: Missing last name";
                App.PostLiveTower(false, myErr, true, false);
                App.LogTelemetry(myErr, null, null, null);
                return AutoSaveAttemptResult.Failure(myErr, $"stage=patient-lastname-missing imageId={img.Id} file={originalFileName}");
            }

            // The first-name check follows the same rule as the last name: an empty string fails,
            // but spaces pass.
            if (string.IsNullOrEmpty(img.PatientFirstName))
            {
                myErr = "AutoSave: Missing first name";
                App.PostLiveTower(false, myErr, true, false);
                App.LogTelemetry(myErr, null, null, null);
                return AutoSaveAttemptResult.Failure(myErr, $"stage=patient-firstname-missing imageId={img.Id} file={originalFileName}");
            }

            // This fails only when all three conditions hold. For example, DOB 0 with EMR ID " "
            // fails, but the same image with PatientIdentityNeedsEvidence set moves on to evidence
            // resolution instead.
            if (img.PatientDob == 0 && string.IsNullOrWhiteSpace(img.PatientEmrId)
                && !img.PatientIdentityNeedsEvidence)
            {
                myErr = "AutoSave: Missing ID and DOB";
                App.PostLiveTower(false, myErr, true, false);
                App.LogTelemetry(myErr, null, null, null);
                return AutoSaveAttemptResult.Failure(myErr, $"stage=patient-identity-missing imageId={img.Id} file={originalFileName}");
            }

            // A non-null id means this DICOM study is already tied to a patient, which bypasses
            // both the evidence path and the name lookup below; the pre-fitting label values are
            // what reconciliation sees.
            var attachedPatientId =
                await PatientReconciliationService.Instance.TryGetAttachedPatientIdForStudyAsync(
                    img.DicomStudyInstanceUid,
                    labelTrustworthyEmrId,
                    labelLastName,
                    labelFirstName);

            // Checked again because the reconciliation lookup was awaited and the image's account
            // may have changed in the meantime.
            var verifyPatientResolution = await ReauthorizeLocalQueueOperationAsync(
                img,
                "generic-auto-save");
            if (!verifyPatientResolution)
            {
                return AutoSaveAttemptResult.Pending("Image is retained for another account", "stage=patient-resolution outcome=quarantined");
            }

            // getPatientResult and the flags below are filled by whichever path runs. In the gate
            // and evidence paths they are set from inside lambdas and callbacks, so their values
            // are only final after the awaited call returns.
            Patient getPatientResult;
            AutoSavePatientMatchResolution matchResolution = null;
            string patientMintReason = null;
            // Set when creating the patient failed while resolving by evidence.
            AutoSaveAttemptResult patientCreateFailure = null;
            // Stays false unless the create delegate actually minted a patient; this decides
            // whether the match is tracked further down.
            bool createdByThisCall = false;
            var gateMetrics = new AutoSaveCreateGateMetrics();
            // Read once so the gate key and the create call both use the same tenant id.
            string resolveTenantId = CurrentPendingTrialTenantId;

            if(attachedPatientId!=null)
            {
                // The attached patient is loaded only after the creation-failure check, in the
                // branch that tests attachedPatientId again.
                getPatientResult = null;
            }
            else if (img.PatientIdentityNeedsEvidence)
            {
                 // Evidence resolution reports its match outcome and any creation failure through
                 // the two callbacks instead of through its return value.
                 getPatientResult = await ResolveByEvidenceAsync(
                      img,
                      resolveTenantId,
                      resolution => matchResolution = resolution,
                      failure => patientCreateFailure = failure);
            }
            else
            {
                 // The key combines the tenant with the fitted identity fields, so attempts for a
                 // different tenant, name, DOB or EMR ID get a different key.
                 var getPatientKey = AutoSaveCreateGate<Patient>.BuildKey(
                      resolveTenantId,
                      img.PatientLastName,
                      img.PatientFirstName,
                      img.PatientDob,
                      img.PatientEmrId);
                 // RunAsync receives the key, a lookup delegate, a create delegate, an acceptance
                 // check requiring a non-empty Id, and the metrics object.
                 getPatientResult = await sAutoSaveCreateGate.RunAsync(
                      getPatientKey,
                      async () =>
                      {
                           // The lookup uses the fitted names, DOB and EMR ID, not the label
                           // copies.
                           var byNameResult = await GetPatientByNameDOBIdAsync(
                                img.PatientLastName,
                                img.PatientFirstName,
                                img.PatientDob,
                                img.PatientEmrId);
                           // When there is at least one hit, the match service judges the list. A
                           // review outcome returns null so that no patient is assigned; otherwise
                           // the first hit is used.
                           if (byNameResult.Count > 0)
                           {
                                matchResolution =
                                     AutoSavePatientMatchService.ResolveExisting(img, byNameResult);
                                // A match that needs review is not a patient assignment.
                                return matchResolution.NeedsReview
                                     ? (Patient)null
                                     : byNameResult[0];
                           }

                           // With no hits, matchResolution stays null, so later branches treat the
                           // result as neither a review nor a wait.
                           return null;
                      },
                      async () =>
                      {
                           // Creation is skipped when the lookup asked for review, so an ambiguous
                           // name match does not also produce a new patient.
                           if (matchResolution?.NeedsReview ?? false)
                           {
                                return null;
                           }
                           // The range is refreshed before reserving. If Reserve yields null,
                           // Allocate is not reached and the code comes from
                           // GetTrialPatientCodeAsync with the fallback value.
                           await PatientCodeRangeService.Instance.EnsureFreshAsync();
                           var patientCodeRange = PatientCodeRangeService.Instance.Reserve();
                           int patientCode = patientCodeRange?.Allocate()
                                ?? await GetTrialPatientCodeAsync(patientFallbackCode);
                           // Every identity field goes through ResolvePatientIdentity with the
                           // same allocated code, and DOB, sex and ethnic group are copied from
                           // the image as they are.
                           var patientCandidate = new Patient
                           {
                                PatientLastName = Patient.ResolvePatientIdentity(img.PatientLastName, "Patient", patientCode, "-Unknown"),
                                PatientFirstName = Patient.ResolvePatientIdentity(img.PatientFirstName, "Patient", patientCode),
                                PatientEmrId = Patient.ResolvePatientIdentity(img.PatientEmrId, "Patient", patientCode),
                                PatientDobAsString = img.PatientDobAsString,
                                PatientDob = img.PatientDob,
                                PatientSex = img.PatientSex,
                                PatientEthnicGroup = img.PatientEthnicGroup,
                                PatientCode = patientCode
                           };
                           var tenantId = resolveTenantId;
                           // Separate metrics are used so that gateMetrics is replaced only when
                           // the create succeeds.
                           var createMetrics = new AutoSaveCreateGateMetrics();
                           var created = await TrialTenantCreateCoordinator.Instance.CreatePatientAsync(
                                tenantId,
                                patientCandidate,
                                patientCodeRange,
                                createMetrics);
                           // Success here needs a successful result and a non-null, non-empty Id;
                           // anything less falls through to null.
                           if (created.Success && created.Value?.Id != null && created.Value.Id != Guid.Empty)
                           {
                                if (App.aBilling)
                                {
                                     App.LogTelemetry(
                                          $"AutoSave: Saved new patient {created.Value.PatientFirstName} {created.Value.PatientLastName}.  Doing Other Stuff",
                                          createMetrics);
                                }
                                // These three assignments are only visible to the outer method
                                // after RunAsync completes, and they mark the patient as freshly
                                // minted.
                                patientMintReason = "minted-code-range";
                                createdByThisCall = true;
                                gateMetrics = createMetrics;
                                // Logs the minted PatientId with its length (0 when it is null)
                                // and the site and tenant, which is useful for spotting empty or
                                // malformed ids.
                                App.LogTelemetry(
                                    $"PatientIdMint: value='{created.Value.PatientId}' len={created.Value.PatientId?.Length ?? 0} site={AppMgr?.MyStudiesLocation?.Id.ToString() ?? "null"} tenant={created.Value.TenantId}",
                                    createMetrics);
                                return created.Value;
                           }

                           // A failed create yields null, which ends in the generic
                           // patient-resolution failure unless a review or wait was set.
                           return null;
                      },
                      patient => Task.FromResult(patient != null && patient.Id != Guid.Empty),
                      gateMetrics);
            }
            // A creation failure from the evidence path is returned unchanged, ahead of any review
            // or wait handling.
            if (patientCreateFailure != null)
            {
                 return patientCreateFailure;
            }
            if(attachedPatientId!=null)
            {
                 // PatientId is set before the load, so the image keeps the reconciled id even
                 // when loading fails and merge recovery finds nothing.
                 img.PatientId = attachedPatientId.Value;
                 try
                 {
                      // A load exception is only logged, and the null result then starts merge
                      // recovery.
                      getPatientResult = await GetPatient(attachedPatientId.Value, true);
                 }
                 catch (Exception ex)
                 {
                      await App.AppendSupportDiagnosticAsync(
                           "PatientMergeResolution",
                           $"Reconciled patient could not be loaded; checking exact merge facts. imageId={img.Id} patientId={attachedPatientId.Value}",
                           ex).ConfigureAwait(false);
                 }

                 // Recovery records on the image that it was attempted and which id it started
                 // from, so later steps and the saved review state can show this.
                 if (getPatientResult == null)
                 {
                      var originalPatientId = attachedPatientId.Value;
                      img.PatientReferenceRecoveryAttempted = true;
                      img.PatientReferenceRecoveryOriginalPatientId = originalPatientId;
                      ExactPatientMergeResolution mergeResolution = null;
                      try
                      {
                           // An exception here is logged and treated the same as finding no exact
                           // merge.
                           mergeResolution = await PatientMergeResolutionService.Instance
                                .TryResolveExactAsync(originalPatientId)
                                .ConfigureAwait(false);
                      }
                      catch (Exception ex)
                      {
                           await App.AppendSupportDiagnosticAsync(
                                "PatientMergeResolution",
                                "Exact resolution failed while recovering a stale reconciliation patient.",
                                ex).ConfigureAwait(false);
                      }

                      // Only a non-empty destination is accepted; img.PatientId moves to it before
                      // the load, so the image points at the surviving patient even if that load
                      // fails.
                      if (mergeResolution != null
                          && mergeResolution.DestinationPatientId != Guid.Empty)
                      {
                           img.PatientId = mergeResolution.DestinationPatientId;
                           img.PatientReferenceRecoveryResolvedPatientId =
                                mergeResolution.DestinationPatientId;
                           try
                           {
                                getPatientResult = await GetPatient(
                                     mergeResolution.DestinationPatientId,
                                     true);
                           }
                           catch (Exception ex)
                           {
                                await App.AppendSupportDiagnosticAsync(
                                     "PatientMergeResolution",
                                     "The exact surviving patient was resolved but could not be loaded.",
                                     ex).ConfigureAwait(false);
                                getPatientResult = null;
                           }
                      }

                      // Both loads failed, so the image is parked for review. The message differs
                      // depending on whether the exact merge was found but unavailable, or was not
                      // found at all.
                      if (getPatientResult == null)
                      {
                           img.PatientMatchNeedsReview = true;
                           img.PatientMatchReviewReason = mergeResolution == null
                                ? "This study points to a patient record that is no longer available. The image is safe on this computer, but the exact surviving patient could not be proven automatically. Choose the patient before saving."
                                : "The surviving patient was found, but it is not available to this account. The image is safe on this computer and needs attention.";
                           img.PatientMatchReviewEvidence =
                                $"stage=reconciled-patient-load-failed imageId={img.Id} sourcePatientId={originalPatientId} destinationPatientId={mergeResolution?.DestinationPatientId ?? Guid.Empty} file={originalFileName}";
                           // IsDirty is set before serializing, so the saved copy carries the
                           // review flags.
                           img.IsDirty = true;

                           // If the review state cannot be written, the result is a failure
                           // instead of pending, because nothing would remember why the image
                           // stopped.
                           var parkedForReview = await SerializeUnsavedImgAsync(img, false);
                           if (!parkedForReview)
                           {
                                return AutoSaveAttemptResult.Failure(
                                     "Patient unavailable, and the review state could not be saved",
                                     img.PatientMatchReviewEvidence);
                           }

                           // The telemetry reason key mirrors the same null test on
                           // mergeResolution used for the review message above.
                           App.LogTelemetry("PatientMergeRecoveryParked", null, new Dictionary<string, string>
                           {
                                { "imageId", img.Id.ToString("D") },
                                { "sourcePatientId", originalPatientId.ToString("D") },
                                { "destinationPatientId", mergeResolution?.DestinationPatientId.ToString("D") ?? string.Empty },
                                { "reason", mergeResolution == null ? "reconciled-exact-merge-not-found" : "reconciled-destination-unavailable" }
                           });
                           return AutoSaveAttemptResult.Pending(
                                "Patient merged or unavailable — image needs attention",
                                img.PatientMatchReviewEvidence);
                      }

                      // getPatientResult can only be non-null here through the merge branch, so
                      // mergeResolution is known to be set when EvidenceSource is read below.
                      img.PatientMatchNeedsReview = false;
                      img.PatientMatchReviewReason = null;
                      img.PatientMatchReviewEvidence = null;
                      App.LogTelemetry("PatientMergeRecoveryResolvedBeforeUpload", null, new Dictionary<string, string>
                      {
                           { "imageId", img.Id.ToString("D") },
                           { "sourcePatientId", originalPatientId.ToString("D") },
                           { "destinationPatientId", getPatientResult.Id.ToString("D") },
                           { "evidenceSource", mergeResolution.EvidenceSource ?? "exact-merge" }
                      });
                      mergeResolution = null;
                 }
            }
            else if(matchResolution?.NeedsReview ?? false)
           {
                // If the match service gives no reason or evidence text, a fixed reason and the
                // evidence built from MatchResult are used instead.
                img.PatientMatchNeedsReview = true;
                img.PatientMatchReviewReason = matchResolution.ReviewReason
                     ?? "An existing patient has the same name, but the identifiers do not safely agree. Choose the patient before saving.";
                img.PatientMatchReviewEvidence = matchResolution.ReviewEvidence
                     ?? AutoSavePatientMatchService.BuildEvidenceDetail(matchResolution.MatchResult);

                // A failure to record the review with reconciliation is only logged; the local
                // review state is still persisted below.
                try
                {
                     if (matchResolution.MatchResult != null)
                     {
                          await PatientReconciliationService.Instance
                               .RecordAutoSaveEvidenceReviewAsync(
                                    img,
                                    matchResolution.MatchResult,
                                    matchResolution.SourceKey);
                     }
                }
                catch (Exception ex)
                {
                     await App.AppendSupportDiagnosticAsync(
                         "PatientReconciliation",
                         "W4 T3 local review state was retained, but the DICOM study queue bridge failed.",
                         ex);
                }

                // As with merge recovery, the flags are serialized first, and a failed write
                // becomes a failure result.
                img.IsDirty = true;
                var persistedReview = await SerializeUnsavedImgAsync(img, false);
                if (!persistedReview)
                {
                     return AutoSaveAttemptResult.Failure(
                         "Patient match needs review, but the review state could not be saved",
                         $"stage=patient-match-review-persist-failed imageId={img.Id}");
                }

                // Tracking happens only after the review state has been saved.
                AutoSavePatientMatchService.TrackNeedsReview(img, matchResolution);
                return AutoSaveAttemptResult.Pending(
                     "Patient match needs review",
                     $"stage=patient-match outcome=needs-review source={matchResolution.SourceKey} evidence={img.PatientMatchReviewEvidence}");
           }
           else if (matchResolution?.WaitingForEvidence ?? false)
           {
                // Waiting is not treated as a review: the flag is cleared and the image stays
                // unsaved until more evidence arrives.
                img.PatientMatchNeedsReview = false;
                AutoSavePatientMatchService.TrackWaitingForEvidence(img, matchResolution);
                return AutoSaveAttemptResult.Waiting(
                     "Waiting to confirm the patient. Image is safe in Unsaved",
                     $"stage=patient-match outcome=waiting-for-evidence reason={matchResolution.EvidenceReason}");
           }
           else if (getPatientResult != null)
           {
                // A found or created patient clears any earlier review state on the image.
                img.PatientId = getPatientResult.Id;
                img.PatientMatchNeedsReview = false;
                img.PatientMatchReviewReason = null;
                img.PatientMatchReviewEvidence = null;
                // Freshly minted patients are not tracked as matches, since no existing record was
                // matched.
                if (!createdByThisCall)
                {
                    AutoSavePatientMatchService.TrackMatched(
                        img,
                        getPatientResult,
                        matchResolution?.MatchResult,
                        matchResolution?.SourceKey,
                        gateMetrics,
                        matchResolution?.EvidenceTier);
                }
           }

            // Reached when there is no attached patient, no review, no wait, and nothing was found
            // or created, including when creation was skipped or failed.
            if (getPatientResult == null)
            {
                return AutoSaveAttemptResult.Failure("AutoSave: Patient resolution failed", $"stage=patient-resolution-null imageId={img.Id} file={originalFileName}");
            }

            // Marks the end of patient resolution on the shared stopwatch.
            RecordAutoSaveStage(img.Id, "asPatientMs", autoSaveStopwatch);

            // Account check repeated before the export, which writes files.
            var verifyKitOperation = await ReauthorizeLocalQueueOperationAsync(
                img,
                "generic-auto-save");
            if (!verifyKitOperation)
            {
                return AutoSaveAttemptResult.Pending("Image is retained for another account", "stage=pre-export outcome=quarantined");
            }

            // This stays null unless auto-export returns a file; a null value later triggers
            // queueing trial kit work from the local copy instead.
            StorageFile trialExportFile = null;
            if (App.aAutoExport)
            {
                trialExportFile = await AutoExportImg(img, getPatientResult);
                if (App.aExportXML)
                {
                    await ExportImgXML(img, getPatientResult);
                }
            }

            RecordAutoSaveStage(img.Id, "asExportMs", autoSaveStopwatch);

            // Account check repeated after the export and before the image write.
            var verifyPostKit = await ReauthorizeLocalQueueOperationAsync(
                img,
                "generic-auto-save");
            if (!verifyPostKit)
            {
                return AutoSaveAttemptResult.Pending("Image is retained for another account", "stage=pre-image-save outcome=quarantined");
            }

            // The image write is the step that commits the save; a false result does not undo the
            // export above.
            var imageInserted = await AutoSaveReadyImg(img);
            RecordAutoSaveStage(img.Id, "asReadyImgMs", autoSaveStopwatch);
            if (!imageInserted)
            {
                // A failed write on an image already parked by merge recovery is reported as
                // pending, using its saved evidence when present.
                if (img.PatientReferenceRecoveryAttempted && img.PatientMatchNeedsReview)
                {
                    return AutoSaveAttemptResult.Pending(
                        "Patient merged or unavailable — image needs attention",
                        img.PatientMatchReviewEvidence ?? $"stage=patient-reference-recovery-parked imageId={img.Id} patientId={img.PatientId}");
                }

                return AutoSaveAttemptResult.Failure("AutoSave: Failed to save image", $"stage=image-upsert-failed imageId={img.Id} patientId={img.PatientId} file={originalFileName}");
            }

            // The worklist cache is marked stale only after the image is actually written.
            LocalDicomModalityWorklistService.Instance.MarkCacheStale("autosave-image-saved");
            // Trial kit queueing from the local copy runs only when the export produced no file.
            if (trialExportFile == null)
            {
                await TryQueueTrialKitFromLocalAsync(img, getPatientResult);
            }

            RecordAutoSaveStage(img.Id, "asTrialKitMs", autoSaveStopwatch);

            // The gallery is updated only when the saved image belongs to the patient currently
            // shown and the gallery grid page is the current view.
            if (CurrentPatient is not null && getPatientResult is not null && CurrentPatient.Id == getPatientResult.Id)
            {
                if (App.aCurrentView == typeof(GalleryGridPage))
                {
                    await StorageMgr.Instance.AddNewImgAsync(img);
                }
            }

            RecordAutoSaveStage(img.Id, "asGalleryAddMs", autoSaveStopwatch);

            // Success is returned only after the write; the gallery step itself is not checked.
            return AutoSaveAttemptResult.Success();
        }
        }
    }
