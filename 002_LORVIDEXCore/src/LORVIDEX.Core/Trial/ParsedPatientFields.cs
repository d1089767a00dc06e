using System;

namespace LORVIDEX.Core.Trial
{
    /// <summary>
    /// The demographic fields a scanned patient-barcode payload resolves to. Every
    /// field is optional: a site format may carry only an identifier, or carry
    /// demographics and no identifier (then the normalized demographic blob is the match
    /// key). <see cref="IsFallbackIdentifierOnly"/> marks a payload that resolved to NONE
    /// of the known shapes - the whole scan term is then used as an identifier, which
    /// preserves the original exact-code behavior for bare subject-code scans.
    /// </summary>
    public sealed class ParsedPatientFields
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public DateTime? DateOfBirth { get; set; }

        public string Identifier { get; set; }

        public bool IsFallbackIdentifierOnly { get; set; }

        /// <summary>True when at least one demographic field (name or DOB) is present.</summary>
        public bool HasAnyDemographicField =>
            !string.IsNullOrEmpty(FirstName) || !string.IsNullOrEmpty(LastName) || DateOfBirth.HasValue;
    }
}
