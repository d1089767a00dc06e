/*
 * Enums for picking up downloaded files: a file's state, its kind, and whether to take it.
 */
namespace LORVIDEX.Core.Ingest
{
    public enum DownloadsPickupFileState
    {
        Settling,
        Ready,
        Done
    }

    public enum DownloadsPickupKind
    {
        None,
        Dicom,
        Zip
    }

    public enum DownloadsPickupVerdict
    {
        Take,
        NotOurs,
        NotAReport,
        AlreadyTaken,
        SavedBeforePickup
    }
}
