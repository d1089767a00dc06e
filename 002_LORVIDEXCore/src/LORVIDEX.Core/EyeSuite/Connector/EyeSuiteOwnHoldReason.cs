/*
 * Why an own printout is held: folder, manifest, read or timeout trouble. None is the zero
 * default.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteOwnHoldReason
    {
        None,

        FolderUnavailable,

        ManifestMissing,

        ManifestUnreadable,

        ManifestDisagrees,

        ReadFailed,

        TimedOut
    }
}
