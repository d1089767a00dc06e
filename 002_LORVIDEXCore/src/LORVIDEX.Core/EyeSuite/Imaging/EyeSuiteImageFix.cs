/*
 * Fixes offered for an image: none, show held items, or the photos folder.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageFix
    {
        None,

        ShowHeld,

        PhotosFolder
    }
}
