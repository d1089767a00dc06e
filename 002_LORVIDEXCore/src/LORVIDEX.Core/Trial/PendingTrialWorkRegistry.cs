/*
 * Keeps an in-memory list of subject intents, each tied to a tenant and owning a list of image
 * intents. Subjects are matched on tenant plus a key normalized through
 * TrialSubjectMappingPreset.NormalizeCode. UpsertSubject and RegisterImage add entries, the Find
 * methods look them up, and the Remove methods drop them. RegisterImage moves an image away from
 * the first other subject of the same tenant that holds it. After loading, NormalizeAfterLoad
 * repairs keys, drops malformed entries and merges duplicates. Before saving,
 * TryValidateForPersistence checks the whole graph and reports the first failure as a reason code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Trial
{
    /// <summary>
    /// Global queue of trial intents awaiting a processing status update: confirmed trial subjects
    /// (keyed by EMR ID) and their orphan processed images (keyed by image ID).
    /// </summary>
    public sealed class PendingTrialWorkRegistry
    {
        /// <summary>
        /// Queued trial subject intents (confirmed EMR IDs) awaiting status update.
        /// </summary>
        public List<PendingTrialSubjectIntent> Subjects { get; set; } = new List<PendingTrialSubjectIntent>();

        /// <summary>
        /// Records (or looks up) the trial subject associated with the given confirmed EMR draft,
        /// keyed by EMR ID so repeated confirms reuse one subject.
        /// </summary>
        public PendingTrialSubjectIntent UpsertSubject(TrialSubjectDraft draft, int tenantId, string originLocationId, long createdUtcMillis)
        {
            // The draft and tenant are checked before anything is looked up or added, so a
            // rejected call leaves Subjects unchanged.
            ValidateDraft(draft);
            if (tenantId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(tenantId), "A pending trial subject requires its authenticated tenant.");
            }

            EnsureCollections();
            var key = NormalizeKey(draft.EmrId);
            // Stored keys are normalized again because loaded data may still hold raw keys. A
            // match is returned as is, so the names, birth date and origin from a later draft are
            // not applied to it.
            var existing = Subjects.FirstOrDefault(x => x != null && x.TenantId == tenantId && string.Equals(NormalizeKey(x.SubjectKey), key, StringComparison.Ordinal));
            if (existing != null)
            {
                EnsureImages(existing);
                return existing;
            }

            // EmrId is set to the same normalized key as SubjectKey; TryValidateForPersistence
            // rejects a subject whose two fields differ with "subject-key-conflict".
            var subject = new PendingTrialSubjectIntent
            {
                TenantId = tenantId,
                OriginLocationId = originLocationId,
                SubjectKey = key,
                SubjectCode = TrialSubjectMappingPreset.NormalizeCode(draft.SubjectCode),
                FirstName = draft.FirstName,
                LastName = draft.LastName,
                EmrId = key,
                DateOfBirthMillis = draft.DateOfBirthMillis,
                DisplayLabel = draft.DisplayLabel,
                CreatedUtcMillis = createdUtcMillis,
                State = PendingTrialWorkState.Pending,
                Images = new List<PendingTrialImageIntent>()
            };
            Subjects.Add(subject);
            return subject;
        }

        /// <summary>
        /// Records an orphan image owned by a trial subject, upserting the subject if needed.
        /// </summary>
        public PendingTrialSubjectIntent RegisterImage(
            TrialSubjectDraft draft,
            int tenantId,
            string originLocationId,
            string imageId,
            string originalFileName,
            long createdUtcMillis)
        {
            if (!Guid.TryParse(imageId, out var id) || id == Guid.Empty)
            {
                throw new ArgumentException("A pending trial image requires a non-empty image ID.", nameof(imageId));
            }

            // Upserting first means the draft and tenant checks throw before any image state is
            // touched.
            var subject = UpsertSubject(draft, tenantId, originLocationId, createdUtcMillis);
            EnsureImages(subject);
            var normalizedImageId = id.ToString("D");
            // Tenant is already known to be positive here, so the search stays within this
            // tenant's subjects.
            var previousOwner = FindByImageId(tenantId, id);
            if (previousOwner != null && !ReferenceEquals(previousOwner, subject))
            {
                // Only the first other owner found is cleared, which moves the image rather than
                // copying it.
                previousOwner.Images.RemoveAll(x => x != null && string.Equals(x.ImageId, normalizedImageId, StringComparison.OrdinalIgnoreCase));
            }
            // Registering the same image again for the same subject keeps the existing intent,
            // including its first file name and timestamp.
            if (subject.Images.FirstOrDefault(x => x != null && string.Equals(x.ImageId, normalizedImageId, StringComparison.OrdinalIgnoreCase)) == null)
            {
                subject.Images.Add(new PendingTrialImageIntent
                {
                    ImageId = normalizedImageId,
                    OriginalFileName = originalFileName,
                    CreatedUtcMillis = createdUtcMillis
                });
            }
            return subject;
        }

        /// <summary>
        /// Finds the pending subject for the given EMR ID, or null.
        /// </summary>
        public PendingTrialSubjectIntent FindByEmrId(int tenantId, string emrId)
        {
            EnsureCollections();
            var key = NormalizeKey(emrId);
            // A key that normalizes to empty returns null instead of matching a subject stored
            // with an empty key.
            if (key.Length == 0)
            {
                return null;
            }

            return Subjects.FirstOrDefault(x => x != null && x.TenantId == tenantId && string.Equals(NormalizeKey(x.SubjectKey), key, StringComparison.Ordinal));
        }

        /// <summary>
        /// Finds the pending subject owning the given orphan image ID, or null.
        /// </summary>
        public PendingTrialSubjectIntent FindByImageId(Guid imageId)
        {
            // Tenant 0 turns off the tenant filter in the overload, so this searches every tenant
            // and returns the first owner in list order.
            return FindByImageId(0, imageId);
        }

        public PendingTrialSubjectIntent FindByImageId(int tenantId, Guid imageId)
        {
            if (imageId == Guid.Empty)
            {
                return null;
            }

            EnsureCollections();
            var normalizedImageId = imageId.ToString("D");
            // Any tenantId of zero or less disables the tenant filter; subjects are scanned in
            // list order and the first owner wins.
            foreach (var subject in Subjects.Where(x => x != null && (tenantId <= 0 || x.TenantId == tenantId)))
            {
                // A lookup can replace a null Images list with an empty one, so even reads may
                // change subjects.
                EnsureImages(subject);
                if (subject.Images.Any(x => x != null && string.Equals(x.ImageId, normalizedImageId, StringComparison.OrdinalIgnoreCase)))
                {
                    return subject;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes the orphan image intent with the given ID. Returns true when one was removed.
        /// </summary>
        public bool RemoveImage(Guid imageId)
        {
            // Searches across all tenants, removing the image from whichever owner is found first.
            return RemoveImage(0, imageId);
        }

        public bool RemoveImage(int tenantId, Guid imageId)
        {
            // The owning subject stays in the registry even if this leaves its Images list empty.
            var owner = FindByImageId(tenantId, imageId);
            if (owner == null)
            {
                return false;
            }

            var normalizedImageId = imageId.ToString("D");
            return owner.Images.RemoveAll(x => x != null && string.Equals(x.ImageId, normalizedImageId, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        /// <summary>
        /// Removes the subject intent for the given EMR ID (and with it all owned image intents).
        /// </summary>
        public bool RemoveSubject(int tenantId, string emrId)
        {
            EnsureCollections();
            var key = NormalizeKey(emrId);
            // RemoveAll drops every matching subject, including duplicates that the Find methods
            // would never reach.
            return Subjects.RemoveAll(x => x != null && x.TenantId == tenantId && string.Equals(NormalizeKey(x.SubjectKey), key, StringComparison.Ordinal)) > 0;
        }

        /// <summary>
        /// Repairs loaded queue data: drops invalid entries, normalizes keys, resets resolving subjects to pending
        /// and merges duplicate subjects.
        /// </summary>
        public void NormalizeAfterLoad()
        {
            EnsureCollections();
            // SubjectKey is preferred and EmrId is used only when SubjectKey is null. Entries with
            // no tenant or no usable key are discarded before the loop below reads them.
            Subjects.RemoveAll(x => x == null || x.TenantId <= 0 || NormalizeKey(x.SubjectKey ?? x.EmrId).Length == 0);
            foreach (var subject in Subjects)
            {
                subject.SubjectKey = NormalizeKey(subject.SubjectKey ?? subject.EmrId);
                subject.EmrId = subject.SubjectKey;
                // A null SubjectCode falls back to the subject key.
                subject.SubjectCode = TrialSubjectMappingPreset.NormalizeCode(subject.SubjectCode ?? subject.SubjectKey);
                // Resolving is not kept across a load; such subjects return to Pending.
                if (subject.State == PendingTrialWorkState.Resolving)
                {
                    subject.State = PendingTrialWorkState.Pending;
                }
                EnsureImages(subject);
                // Image intents whose ID does not parse as a GUID are dropped.
                subject.Images.RemoveAll(x => x == null || !Guid.TryParse(x.ImageId, out _));
            }

            var deduplicated = new List<PendingTrialSubjectIntent>();
            // Sorting by creation time makes the oldest duplicate the survivor. For example, two
            // tenant-3 subjects with key K created at 100 and 200: the one at 100 is kept with its
            // own fields and state. Images from the one at 200 are appended unless their ID is
            // already present.
            foreach (var subject in Subjects.OrderBy(x => x.CreatedUtcMillis).ThenBy(x => x.TenantId).ThenBy(x => x.SubjectKey, StringComparer.Ordinal))
            {
                var existing = deduplicated.FirstOrDefault(x => x.TenantId == subject.TenantId && string.Equals(x.SubjectKey, subject.SubjectKey, StringComparison.Ordinal));
                if (existing == null)
                {
                    deduplicated.Add(subject);
                    continue;
                }

                foreach (var image in subject.Images)
                {
                    if (!existing.Images.Any(x => string.Equals(x.ImageId, image.ImageId, StringComparison.OrdinalIgnoreCase)))
                    {
                        existing.Images.Add(image);
                    }
                }
            }

            // The list instance is replaced, so a reference taken earlier from Subjects no longer
            // reflects the registry.
            Subjects = deduplicated;
        }

        /// <summary>
        /// Validates the complete registry/identity graph before it is persisted.
        /// </summary>
        public bool TryValidateForPersistence(out string reasonCode)
        {
            // Each check returns on its first failure, so reasonCode names only the earliest
            // problem found; "valid" is left on success.
            reasonCode = "valid";
            if (Subjects == null)
            {
                reasonCode = "subjects-missing";
                return false;
            }

            // Maps "tenant:imageGuid" to "tenant:subjectKey", so one image under two subjects of
            // the same tenant fails. The same GUID in different tenants is allowed.
            var imageOwnerByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var subject in Subjects)
            {
                if (subject == null)
                {
                    reasonCode = "subject-null";
                    return false;
                }
                if (subject.TenantId <= 0)
                {
                    reasonCode = "tenant-invalid";
                    return false;
                }

                // Each field falls back to the other, so a subject missing just one of SubjectKey
                // or EmrId still passes the conflict check.
                var subjectKey = NormalizeKey(subject.SubjectKey ?? subject.EmrId);
                var canonicalEmrId = NormalizeKey(subject.EmrId ?? subject.SubjectKey);
                if (subjectKey.Length == 0 || canonicalEmrId.Length == 0)
                {
                    reasonCode = "subject-key-missing";
                    return false;
                }
                if (!string.Equals(subjectKey, canonicalEmrId, StringComparison.Ordinal))
                {
                    reasonCode = "subject-key-conflict";
                    return false;
                }
                if (string.IsNullOrWhiteSpace(subject.OriginLocationId))
                {
                    reasonCode = "origin-location-missing";
                    return false;
                }
                // A birth date of exactly 0 milliseconds counts as missing, matching
                // ValidateDraft.
                if (string.IsNullOrWhiteSpace(subject.FirstName) ||
                    string.IsNullOrWhiteSpace(subject.LastName) ||
                    string.IsNullOrWhiteSpace(subject.DisplayLabel) ||
                    subject.DateOfBirthMillis == 0)
                {
                    reasonCode = "confirmed-snapshot-incomplete";
                    return false;
                }
                // Rejects numeric state values that are not declared members of
                // PendingTrialWorkState.
                if (!Enum.IsDefined(typeof(PendingTrialWorkState), subject.State))
                {
                    reasonCode = "state-invalid";
                    return false;
                }
                if (subject.Images == null)
                {
                    reasonCode = "images-missing";
                    return false;
                }

                var subjectIdentity = subject.TenantId + ":" + subjectKey;
                foreach (var image in subject.Images)
                {
                    if (image == null || !Guid.TryParse(image.ImageId, out var imageGuidForValidation) || imageGuidForValidation == Guid.Empty)
                    {
                        reasonCode = "image-id-invalid";
                        return false;
                    }
                    // Re-formatting in "D" form makes differently written copies of one GUID
                    // collide.
                    var imageIdentity = subject.TenantId + ":" + imageGuidForValidation.ToString("D");
                    if (imageOwnerByKey.TryGetValue(imageIdentity, out var existingOwner) &&
                        !string.Equals(existingOwner, subjectIdentity, StringComparison.Ordinal))
                    {
                        reasonCode = "image-owner-conflict";
                        return false;
                    }
                    // A repeated image within the same subject passes, because its recorded owner
                    // matches.
                    imageOwnerByKey[imageIdentity] = subjectIdentity;
                }
            }

            return true;
        }

        private static void ValidateDraft(TrialSubjectDraft draft)
        {
            // OriginLocationId is not checked here, although TryValidateForPersistence later
            // reports it as "origin-location-missing".
            if (draft == null ||
                NormalizeKey(draft.EmrId).Length == 0 ||
                string.IsNullOrWhiteSpace(draft.FirstName) ||
                string.IsNullOrWhiteSpace(draft.LastName) ||
                string.IsNullOrWhiteSpace(draft.DisplayLabel) ||
                draft.DateOfBirthMillis == 0)
            {
                throw new ArgumentException("A pending trial subject requires a complete confirmed trial draft.", nameof(draft));
            }
        }

        /// <summary>
        /// Keys, EMR IDs and subject codes all pass through NormalizeCode, so comparisons across
        /// them stay consistent.
        /// </summary>
        private static string NormalizeKey(string value)
        {
            return TrialSubjectMappingPreset.NormalizeCode(value);
        }

        /// <summary>
        /// The public setter and loaded data can leave Subjects null, so every entry point
        /// recreates it before use.
        /// </summary>
        private void EnsureCollections()
        {
            if (Subjects == null)
            {
                Subjects = new List<PendingTrialSubjectIntent>();
            }
        }

        /// <summary>
        /// Called before any access to a subject's Images, since loaded subjects may carry a null
        /// list.
        /// </summary>
        private static void EnsureImages(PendingTrialSubjectIntent subject)
        {
            if (subject.Images == null)
            {
                subject.Images = new List<PendingTrialImageIntent>();
            }
        }
    }
}
