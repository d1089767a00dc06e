using System.Collections.Generic;

namespace LORVIDEX.Core.Trial
{
    /// <summary>
    /// One queued trial subject - a same-tenant, same-origin column group of pending
    /// images under a single drafted subject. The draft is the durable-subject
    /// precondition: images bound to a subject group never use the default fallback
    /// lane, so demographic fields and the client subject key must survive in the
    /// registry until the first image upload confirms ambiguity resolution server-side.
    /// Serialized like the other pending-work records.
    /// </summary>
    public sealed class PendingTrialSubjectIntent
    {
        /// <summary>Tenant that owns the subject; tenant boundary like default folder destinations.</summary>
        public int TenantId { get; set; }

        /// <summary>Settings-level origin identifier (stable trial/location id); display name is resolved at read time.</summary>
        public string OriginLocationId { get; set; }

        /// <summary>Stable client-minted alias carried into the dedicated catalog upload - idempotency AND ambiguity-resolution proof.</summary>
        public string SubjectKey { get; set; }

        public string SubjectCode { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string EmrId { get; set; }

        /// <summary>Date of birth as UTC millis at local midnight; 0 = not captured.</summary>
        public long DateOfBirthMillis { get; set; }

        /// <summary>Non-identifying operator label (e.g. "Jane Doe EMR 12345"); "demographics attached" when fields are not representable.</summary>
        public string DisplayLabel { get; set; }

        public long CreatedUtcMillis { get; set; }

        public PendingTrialWorkState State { get; set; }

        public string LastError { get; set; }

        /// <summary>Reconstitutes the exact draft the operator confirmed, so replay sends identical bytes.</summary>
        public TrialSubjectDraft ToDraft() => new TrialSubjectDraft
        {
            SubjectCode = SubjectCode,
            FirstName = FirstName,
            LastName = LastName,
            EmrId = EmrId,
            DateOfBirthMillis = DateOfBirthMillis,
            DisplayLabel = DisplayLabel
        };

        /// <summary>Images that must drain as this subject; every one uses the trial-upload endpoint with the intent.</summary>
        public List<PendingTrialImageIntent> Images { get; set; } = new List<PendingTrialImageIntent>();
    }

    public sealed class PendingTrialImageIntent
    {
        /// <summary>Local capture GUID - the durable image identity; the server generates its own upload id.</summary>
        public string ImageId { get; set; }

        public string OriginalFileName { get; set; }

        public long CreatedUtcMillis { get; set; }
    }
}
