/*
 * Next step in drip sending: stop, wait, or hand over.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteDripStep
    {
        Stop,

        Wait,

        HandOver
    }
}
