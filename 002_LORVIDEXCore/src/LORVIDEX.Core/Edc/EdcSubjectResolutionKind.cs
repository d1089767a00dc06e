/*
 * Result kinds of resolving a subject: found, created, or not found.
 */
namespace LORVIDEX.Core.Edc
{
    public enum EdcSubjectResolutionKind
    {
        Found,

        Created,

        NotFound
    }
}
