/*
 * Plain enums for Heyex browsing: backfill mode, browse status, server source and share state.
 */
namespace LORVIDEX.Core.Heidelberg
{
    public enum HeyexBackfillMode
    {
        /// <summary>
        /// NewOnly is member 0, so a default mode is NewOnly.
        /// </summary>
        NewOnly,
        All,
    }

    public enum HeyexBrowseStatus
    {
        New,
        NotImported,
        Imported,
        Skipped,
        Failed,
        CannotImport,
    }

    public enum HeyexServerSource
    {
        KnownName,
        ThisPc,
        NetworkSweep,
    }

    public enum HeyexShareState
    {
        Unknown,
        Open,
        OpenNoPools,
        NeedsAccount,
        NoShare,
        NoAnswer,
    }
}
