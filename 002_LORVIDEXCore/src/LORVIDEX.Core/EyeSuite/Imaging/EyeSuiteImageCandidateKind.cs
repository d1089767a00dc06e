/*
 * Kinds of candidate location for an image file: stored paths, drive-mapped paths, and local,
 * alternate or UNC roots.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageCandidateKind
    {
        Stored,

        StoredDriveMapped,

        ThisPcRoot,

        AlternateRoot,

        UncRoot
    }
}
