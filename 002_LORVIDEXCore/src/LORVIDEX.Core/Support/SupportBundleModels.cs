namespace LORVIDEX.Core.Support
{
    /// <summary>
    /// A bundle file's own recorded answer to whether it belongs to this build, tenant, and site:
    /// only <see cref="Owned"/> proves that; <see cref="Missing"/> means read the manifest after
    /// all, anything else means do not present it as this install's evidence.
    /// </summary>
    public enum SupportBundleTenantStampState
    {
        /// <summary>No claim about scope was made.</summary>
        NotApplicable,

        /// <summary>Recorded, and matches this build, tenant, and site.</summary>
        Owned,

        /// <summary>No metadata at all — this file predates stamping, or the stamp failed; the manifest is the only evidence left.</summary>
        Missing,

        /// <summary>Recorded, but for a different build, tenant, schema, or site.</summary>
        Foreign
    }
}
