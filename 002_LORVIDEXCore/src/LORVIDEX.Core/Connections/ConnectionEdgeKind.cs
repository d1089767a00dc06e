/*
 * Lists the kinds of connection edge: capture devices, DICOM receive, folders, databases, a served
 * worklist, export targets, DICOM peers and cloud.
 */
namespace LORVIDEX.Core.Connections
{
    public enum ConnectionEdgeKind
    {
        CaptureDevice,

        DicomReceive,

        WatchFolder,

        OptosLocalStore,

        ImageNet5Database,

        HeyexFolder,

        WorklistServed,

        ExportDestination,

        DicomPeer,

        TrialKit,

        Cloud
    }
}
