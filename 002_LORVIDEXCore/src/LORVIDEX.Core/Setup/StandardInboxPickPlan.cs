/*
 * Three setup choices: create root and inbox, create inbox only, or use as is.
 */
namespace LORVIDEX.Core.Setup
{
    public enum StandardInboxPickPlan
    {
        CreateRootAndInbox,
        CreateInbox,
        UseAsIs
    }
}
