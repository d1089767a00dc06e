/*
 * Read state of a record: not read, decoded, or undecodable.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteRecordState
    {
        NotRead,

        Decoded,

        Undecodable
    }
}
