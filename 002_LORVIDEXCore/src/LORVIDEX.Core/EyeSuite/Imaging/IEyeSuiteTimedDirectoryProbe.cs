namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// Folder presence with a time bound; the answer reports whether the check timed out.
    /// </summary>
    public interface IEyeSuiteTimedDirectoryProbe
    {
        bool DirectoryExists(string path, out bool timedOut);
    }
}
