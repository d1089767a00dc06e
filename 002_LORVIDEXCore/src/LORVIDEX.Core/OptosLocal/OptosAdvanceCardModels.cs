namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>How an Advance-Review visit's pictures and reports stand. The <c>NotImported</c>/<c>Partial</c>/<c>Imported</c> ordering is load-bearing: the merge keeps whichever of a pair of statuses compares higher.</summary>
    public enum OptosAdvanceVisitStatus
    {
        /// <summary>On the center list but nothing of it is on this machine.</summary>
        NotImported,

        /// <summary>Part of it is on this machine and part is not.</summary>
        Partial,

        /// <summary>Everything the database names is in this machine's image library.</summary>
        Imported,

        /// <summary>The visit is there but has not one usable file name.</summary>
        CannotImport,

        /// <summary>The importer hit a program fault on this visit and re-running it is the fix.</summary>
        Failed,

        /// <summary>The visit worked and left nothing to receive.</summary>
        Skipped
    }

    /// <summary>The dates offered when browsing previous Advance-Review visits.</summary>
    public enum OptosAdvanceBrowseWindow
    {
        Today,
        Last7Days,
        Last30Days,
        All
    }
}
