namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// What a manifest line asked for, in the vocabulary the installed objects share.
    ///
    /// A hold survives restarts, so this value is part of the durably stored posture:
    /// changing one strands every hold already written under it.
    /// </summary>
    public enum HeyexDbWorkKind
    {
        /// <summary>Ingest the study.</summary>
        Import,

        /// <summary>Check the study again against the source store.</summary>
        Revalidate,
    }
}
