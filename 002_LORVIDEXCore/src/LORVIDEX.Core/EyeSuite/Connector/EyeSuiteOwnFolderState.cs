/*
 * States of the own folder: not set, healthy, unavailable, or manifest missing or unreadable.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteOwnFolderState
    {
        NotSet,

        Healthy,

        Unavailable,

        ManifestMissing,

        ManifestUnreadable
    }
}
