/*
 * Handles session-token expiry and rebuilds the gallery's unsaved images from the local unsaved
 * folder. On expiry it first tries a silent refresh. If that fails, it either stops the unsaved
 * patient retry or runs a single guarded timeout flow on the UI thread. Hydration deserializes
 * each canonical file, filters it through a quarantine pass and the ignored flag, and adds only
 * the open patient's items or those held for that patient. It then logs errors and counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using AlbeRo.Entities;
using AlbeRo.Services;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        internal static async Task HandleTokenExpiredAsync(bool showDialog, string source, string detail)
        {
            await App.AppendAuthDiagnosticAsync(source, detail);

            // Try a silent refresh first; when it succeeds no re-authentication prompt is needed.
            if (await AuthenticationService.TryRefreshSessionAsync(source + ".SilentRefreshBeforeTimeout"))
            {
                await App.AppendAuthDiagnosticAsync(source, "Session timeout recovery was avoided by silent refresh.");
                return;
            }

            // The timeout is recorded for the uploading-resume path before the retry check, so it
            // is noted even when the retry branch returns early.
            NoteUploadingResumeSessionTimeout();

            if (IsInUnsavedPatientRetry)
            {
                NoteUnsavedPatientRetrySessionTimeout(source);
                await App.AppendAuthDiagnosticAsync(source,
                    "Session timeout seen during the unsaved patient retry; the retry stops, no sign-out from the background.");

                return;
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;

            // This atomically sets the flag from 0 to 1. A caller that finds it already set
            // returns at once, so only one timeout flow runs at a time.
            if (Interlocked.CompareExchange(ref sSessionTimeoutHandling, 1, 0) != 0)
            {
                return;
            }

            // Within the suppression window the flag must be cleared here, because this return
            // happens before the try whose finally would clear it.
            if (now - sLastSessionTimeoutHandledAt < SessionTimeoutSuppressionWindow)
            {
                Interlocked.Exchange(ref sSessionTimeoutHandling, 0);
                return;
            }

            try
            {
                App.aTelemetry.TrackEvent("Token Expired");

                await RunOnUiThreadAsync(() => DoSessionTimeoutAsync(showDialog));

                // The timestamp is updated only after the UI flow completes. When the flow throws,
                // the older time stays, so the next expiry is not suppressed.
                sLastSessionTimeoutHandledAt = DateTimeOffset.UtcNow;
            }
            catch (Exception ex)
            {
                await App.AppendAuthDiagnosticAsync(source, "Session timeout recovery flow failed.", ex);
                throw;
            }
            finally
            {
                // Clearing the flag here also covers the rethrow path, so a failed flow never
                // blocks later expiries.
                Interlocked.Exchange(ref sSessionTimeoutHandling, 0);
            }
        }

        internal async Task HydrateUnsavedImgs()
        {
            // ToList takes a snapshot first, so removing items does not change the collection
            // while it is being enumerated.
            foreach (Img dirtyImg in mSelectedImgs.Where(img => img.IsDirty).ToList())
                mSelectedImgs.Remove(dirtyImg);

            await HasLocalQueueDurabilityFailureAsync(false);

            var unsaved = (await aUnsavedFolder.GetFilesAsync())
                .Where(IsCanonicalSerializedImageFile)
                .ToList();

            var exceptionMessage = string.Empty;
            int hiddenForeignItems = 0;
            int shownItems = 0;
            int shownHeldForOpenPatient = 0;

            // The pass is completed after the catch below, so it is closed even when the loop
            // fails partway.
            var quarantinePass = BeginLocalQueueQuarantinePass();

            try
            {
                foreach (var file in unsaved)
                {
                    Img i;

                    try
                    {
                        i = await DeserializeImgAsync(file);
                    }
                    catch (Exception deserializeFailure)
                    {
                        // An unreadable file is logged and skipped, and the remaining files are
                        // still processed.
                        LogUnreadableLocalQueueItem(file, deserializeFailure, "gallery-hydration", "unsaved");
                        continue;
                    }

                    if (!ShouldProcessLocalQueueImage(i, "gallery-hydration", "unsaved", quarantinePass))
                        continue;

                    if (i.ignored)
                        continue;

                    // Items held for the open patient are shown even when they belong elsewhere.
                    var currentPatientId = CurrentPatient == null ? Guid.Empty : CurrentPatient.Id;

                    // For example, with no open patient every item is hidden, including held ones.
                    // With patient A open, an item for patient B is shown only if it is held, and
                    // it then counts as both held and shown.
                    if (currentPatientId != Guid.Empty && i.IsHeldForOpenPatient())
                    {
                        shownHeldForOpenPatient++;
                    }
                    else if (currentPatientId == Guid.Empty || i.PatientId != currentPatientId)
                    {
                        // Hide unsaved work that does not belong to the open patient.
                        hiddenForeignItems++;
                        continue;
                    }

                    mImgs.Add(i);
                    AddImgType(i.ModalityName);
                    shownItems++;
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept. Items added before the failure stay in mImgs, and the
                // remaining files are skipped.
                exceptionMessage = ex.Message;
            }

            CompleteLocalQueueQuarantinePass(quarantinePass);

            // In debug mode the log is written even with an empty message. The write is not
            // awaited.
            if (!string.IsNullOrWhiteSpace(exceptionMessage) || App.aDebug)
                _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.Image.ToString(), exceptionMessage, $"HydrateUnsavedImgs: deserializing and loading unsaved images");

            if (hiddenForeignItems > 0 || shownHeldForOpenPatient > 0)
                App.LogTelemetry("GalleryUnsavedForeignItemsHidden", null, null,
                    new Dictionary<string, double>
                    {
                        { "hidden", hiddenForeignItems },
                        { "shown", shownItems },
                        { "heldShown", shownHeldForOpenPatient }
                    });
        }
    }
}
