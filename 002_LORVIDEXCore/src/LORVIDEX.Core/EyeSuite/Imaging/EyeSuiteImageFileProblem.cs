/*
 * Problems with an image file. None is zero; the rest cover missing or unreachable files,
 * timeouts, partial writes, size and CRC mismatch.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageFileProblem
    {
        None,

        FileMissing,

        FolderUnreachable,

        TimedOut,

        ReadFailed,

        StillBeingWritten,

        Empty,

        NotWhole,

        TooLarge,

        CrcMismatch
    }
}
