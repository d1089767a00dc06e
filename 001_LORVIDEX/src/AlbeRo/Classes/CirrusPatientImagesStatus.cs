namespace AlbeRo.Classes
{
    /// <summary>How the look-up of one CIRRUS patient's cloud pictures ended.</summary>
    internal enum CirrusPatientImagesStatus
    {
        /// <summary>Exactly one cloud patient: its pictures are listed.</summary>
        Found,
        /// <summary>No cloud patient has this identity.</summary>
        NotFound,
        /// <summary>More than one cloud patient has this identity.</summary>
        Ambiguous,
        /// <summary>The scan carries no identity to look up.</summary>
        NoIdentity
    }
}
