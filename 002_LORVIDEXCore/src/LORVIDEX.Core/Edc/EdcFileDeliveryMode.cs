/*
 * How a file is delivered: as a native attachment, as a reference URL, or by hand.
 */
namespace LORVIDEX.Core.Edc
{
    public enum EdcFileDeliveryMode
    {
        NativeAttachment,

        ReferenceUrl,

        Manual
    }
}
