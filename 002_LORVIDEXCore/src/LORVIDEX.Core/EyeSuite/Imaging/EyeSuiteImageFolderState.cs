/*
 * Reachability of the image folder; Unknown is the zero default.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageFolderState
    {
        Unknown,

        Reachable,

        NotReachable,

        NeedsFolder
    }
}
