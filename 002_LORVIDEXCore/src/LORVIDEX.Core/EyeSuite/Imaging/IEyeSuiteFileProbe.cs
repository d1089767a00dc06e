/*
 * Probes a file path into a result and checks whether a directory exists, both synchronously.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public interface IEyeSuiteFileProbe
    {
        EyeSuiteFileProbeResult ProbeFile(string path);

        bool DirectoryExists(string path);
    }
}
