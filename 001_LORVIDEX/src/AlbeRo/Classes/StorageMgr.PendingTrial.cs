using System;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Trial;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The pending trial queue (Core's PendingTrialWorkRegistry, kept in a file under LocalState with a backup): subjects
    /// confirmed by scan whose patient is not resolved yet, and the images waiting for them. Each change is load, change,
    /// save under the registry lock; a registry that could not be read or written blocks new trial work (the images stay).
    /// </summary>
    public partial class StorageMgr
    {
        private const string PendingTrialWorkFileName = "pending-trial-work.json";
        private const string PendingTrialWorkBackupFileName = "pending-trial-work.bak.json";
        /// <summary>The LocalSettings value older versions kept the queue in; migrated into the file once.</summary>
        private const string PendingTrialWorkSettingsKey = "PendingTrialWork";

        private bool pendingTrialRegistryWritesBlocked;
        private bool pendingTrialRegistryProcessingBlocked;
        private string pendingTrialRegistryLastWriteRejectedReason;

        /// <summary>Raised after the pending trial queue changed (counts for the status bar and the health snapshot).</summary>
        public event EventHandler PendingTrialQueueChanged;

        /// <summary>Reads the queue once at start so its health (counts, blocked state) is known before any trial work.</summary>
        private void InitializePendingTrialWork()
        {
            lock (pendingTrialRegistryLock)
            {
                LoadPendingTrialRegistryUnsafe();
            }
        }

        /// <summary>
        /// A subject flagged for review only because it was offline: the flag clears once the internet is back
        /// (Core's PendingTrialNoticePolicy), and the next replay tries it again.
        /// </summary>
        private static bool IsSelfHealablePendingTrialSubject(PendingTrialSubjectIntent subject)
        {
            return subject != null && subject.State == PendingTrialWorkState.NeedsReview
                && PendingTrialNoticePolicy.ShouldClearAfterReconnect(App.IsConnectedToInternet(), subject.LastError);
        }

        /// <summary>Queues a scanned trial subject for the signed-in tenant; null when the queue is blocked or could not be written.</summary>
        public PendingTrialSubjectIntent QueuePendingTrialSubject(TrialSubjectDraft draft)
        {
            int tenantId = CurrentPendingTrialTenantId;
            if (draft == null || tenantId <= 0)
            {
                return null;
            }
            PendingTrialSubjectIntent subject;
            lock (pendingTrialRegistryLock)
            {
                PendingTrialWorkRegistry registry = LoadPendingTrialRegistryUnsafe();
                if (pendingTrialRegistryProcessingBlocked)
                {
                    TrackPendingTrialRegistryOperationBlocked("registry-write", "queue-subject");
                    return null;
                }
                subject = registry.UpsertSubject(draft, tenantId, App.aLocationId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                if (!SavePendingTrialRegistryUnsafe(registry))
                {
                    return null;
                }
            }
            RaisePendingTrialQueueChanged();
            return subject;
        }

        /// <summary>Records a subject's state (and why); false when the subject is gone or the queue could not be written.</summary>
        private bool UpdatePendingTrialSubjectState(PendingTrialSubjectIntent subject, PendingTrialWorkState state, string lastError)
        {
            if (subject == null)
            {
                return false;
            }
            lock (pendingTrialRegistryLock)
            {
                PendingTrialWorkRegistry registry = LoadPendingTrialRegistryUnsafe();
                PendingTrialSubjectIntent stored = registry.FindByEmrId(subject.TenantId, subject.SubjectKey ?? subject.EmrId);
                if (stored == null)
                {
                    return false;
                }
                stored.State = state;
                stored.LastError = lastError;
                if (!SavePendingTrialRegistryUnsafe(registry))
                {
                    return false;
                }
            }
            subject.State = state;
            subject.LastError = lastError;
            RaisePendingTrialQueueChanged();
            return true;
        }

        /// <summary>
        /// The subject was resolved to a patient: it leaves the queue when no image waits for it (images still queued
        /// keep it until they are saved). False when the queue could not be written.
        /// </summary>
        public bool CompletePendingTrialSubject(PendingTrialSubjectIntent subject)
        {
            if (subject == null)
            {
                return false;
            }
            lock (pendingTrialRegistryLock)
            {
                PendingTrialWorkRegistry registry = LoadPendingTrialRegistryUnsafe();
                PendingTrialSubjectIntent stored = registry.FindByEmrId(subject.TenantId, subject.SubjectKey ?? subject.EmrId);
                if (stored == null)
                {
                    return true;
                }
                if (stored.Images != null && stored.Images.Count > 0)
                {
                    stored.State = PendingTrialWorkState.Pending;
                    stored.LastError = null;
                }
                else
                {
                    registry.RemoveSubject(stored.TenantId, stored.SubjectKey);
                }
                if (!SavePendingTrialRegistryUnsafe(registry))
                {
                    return false;
                }
            }
            RaisePendingTrialQueueChanged();
            return true;
        }

        /// <summary>One of the subject's images was saved: it leaves the queue, and the subject with its last image. False when the queue could not be written.</summary>
        private bool CompletePendingTrialImage(PendingTrialSubjectIntent subject, Guid imageId)
        {
            if (subject == null || imageId == Guid.Empty)
            {
                return false;
            }
            lock (pendingTrialRegistryLock)
            {
                PendingTrialWorkRegistry registry = LoadPendingTrialRegistryUnsafe();
                registry.RemoveImage(subject.TenantId, imageId);
                PendingTrialSubjectIntent stored = registry.FindByEmrId(subject.TenantId, subject.SubjectKey ?? subject.EmrId);
                if (stored != null && (stored.Images == null || stored.Images.Count == 0))
                {
                    registry.RemoveSubject(stored.TenantId, stored.SubjectKey);
                }
                if (!SavePendingTrialRegistryUnsafe(registry))
                {
                    return false;
                }
            }
            subject.Images?.RemoveAll(i => i != null && Guid.TryParse(i.ImageId, out Guid id) && id == imageId);
            RaisePendingTrialQueueChanged();
            return true;
        }

        /// <summary>The queued subject an image waits for (signed-in tenant), or null.</summary>
        private PendingTrialSubjectIntent GetPendingTrialSubjectForImage(Guid imageId)
        {
            if (imageId == Guid.Empty || CurrentPendingTrialTenantId <= 0)
            {
                return null;
            }
            lock (pendingTrialRegistryLock)
            {
                return LoadPendingTrialRegistryUnsafe().FindByImageId(CurrentPendingTrialTenantId, imageId);
            }
        }

        /// <summary>True when the image waits in the pending trial queue (its subject is not resolved yet).</summary>
        private bool IsPendingTrialImage(Guid imageId)
        {
            return GetPendingTrialSubjectForImage(imageId) != null;
        }

        /// <summary>Shows on the image that it waits for its trial subject (the subject's label and state).</summary>
        private void ApplyPendingTrialPresentation(Img img)
        {
            PendingTrialSubjectIntent subject = img == null ? null : GetPendingTrialSubjectForImage(img.Id);
            if (subject == null)
            {
                return;
            }
            string label = string.IsNullOrWhiteSpace(subject.DisplayLabel) ? subject.SubjectCode : subject.DisplayLabel;
            img.Status = subject.State == PendingTrialWorkState.NeedsReview
                ? "Trial subject needs review: " + (subject.LastError ?? label)
                : !string.IsNullOrWhiteSpace(subject.LastError) ? subject.LastError
                : "Waiting for trial subject " + label;
        }

        /// <summary>
        /// Saves a queued trial image to the patient its subject resolved to: the image takes the patient's identity and
        /// goes up through the upload path (Image/new), its unsaved record leaving the queue. False when it could not be
        /// saved now (it stays queued and is tried again).
        /// </summary>
        private async Task<bool> PersistPendingTrialImageWithPatientAsync(Img img, string originalFileName, Patient patient)
        {
            if (img == null || patient == null || patient.Id == Guid.Empty)
            {
                return false;
            }
            try
            {
                img.PatientId = patient.Id;
                img.PatientLastName = patient.Lastname;
                img.PatientFirstName = patient.Firstname;
                img.PatientDob = patient.DOB;
                img.PatientEmrId = patient.EMRId;
                img.PatientGender = patient.Gender;
                if (string.IsNullOrWhiteSpace(img.Name) && !string.IsNullOrWhiteSpace(originalFileName))
                {
                    img.Name = originalFileName;
                }
                await UploadThenInsertNewImgAsync(img, await TryGetSerializedImageAsync(aUnsavedFolder, img.Id), true);
                return true;
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Pending trial image persist failed", ex, new System.Collections.Generic.Dictionary<string, string>
                {
                    { "imageId", img.Id.ToString("D") }
                });
                return false;
            }
        }

        /// <summary>Runs the pending trial replay now (resolve the queued subjects, save their images).</summary>
        public Task RetryPendingTrialWorkAsync()
        {
            return ReplayPendingTrialWorkAsync();
        }
    }
}
