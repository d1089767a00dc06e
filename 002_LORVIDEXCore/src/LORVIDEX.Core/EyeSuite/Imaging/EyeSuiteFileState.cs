/*
 * States of a probed file, from found to missing, denied, invalid path, error, or skipped.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteFileState
    {
        Found,

        FileMissing,

        FolderMissing,

        AccessDenied,

        InvalidPath,

        Error,

        Skipped
    }
}
