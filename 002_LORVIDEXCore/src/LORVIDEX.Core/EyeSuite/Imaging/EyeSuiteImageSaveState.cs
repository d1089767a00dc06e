/*
 * Two save states: retrying from unsaved, or needing a person.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageSaveState
    {
        RetryingFromUnsaved,

        NeedsPerson
    }
}
