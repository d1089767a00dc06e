using System;
using System.Collections.Generic;
using LORVIDEX.Core.OptosAdvance;

namespace LORVIDEX.Core.Garvilia
{
    /// <summary>The person answer as the Optos Advance cloud check words it: what it found, counted, without the photo facts.</summary>
    public sealed partial class CellChekPersonCloudFacts
    {
        public CellChekPersonCloudFacts()
            : this(OptosAdvanceCloudPresence.Unknown, null, null)
        {
        }

        /// <summary>The cloud was asked (whatever it answered).</summary>
        public bool Checked { get; init; }

        public bool? HasPhotos { get; init; }

        public int? LegacyPhotoCount { get; init; }

        public int? ActivePhotoCount { get; init; }

        /// <summary>Why the photo count is not given, when it is not.</summary>
        public string DocumentedPhotoCountStatus { get; init; }

        public bool? ProceduresVerified { get; init; }

        public bool HasContactInfo { get; init; }

        public DateTime? DateOfBirth { get; init; }

        /// <summary>More than one cloud patient carries this person's clinic ID.</summary>
        public bool SharedMrn { get; init; }

        /// <summary>The clinic ID of another patient the answer conflicts with.</summary>
        public string ConflictingMrn { get; init; }

        public IReadOnlyList<Guid> ConflictingPatientReferences { get; init; }

        /// <summary>Which records the answer was read from.</summary>
        public string OwnershipScope { get; init; }

        /// <summary>The scope of the records could not be read.</summary>
        public bool? ScopeUnread { get; init; }

        /// <summary>Photos this PC owns that the cloud count does not include yet.</summary>
        public int? UncountedOwned { get; init; }

        public IReadOnlyList<Guid> ProcedureIds { get; init; }
    }
}
