namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>The route EyeSuite's photos take to DradeZa: into the patient's chart folder, or into Optos Advance's folder.</summary>
    public enum EyeSuiteCloudMode
    {
        Emr,
        Optos
    }

    /// <summary>The connection together with its route: where the photos go and the chart folder they go through.</summary>
    public sealed partial class EyeSuiteConnectionSettings
    {
        /// <summary>The chart folder of the route; empty while none is saved.</summary>
        public string FolderPath { get; private set; } = string.Empty;

        public EyeSuiteCloudMode Mode { get; private set; }

        /// <summary>The same connection with the given route and chart folder.</summary>
        public EyeSuiteConnectionSettings WithRoute(EyeSuiteCloudMode mode, string folderPath)
        {
            return new EyeSuiteConnectionSettings(Host, PortText, Database, User)
            {
                Mode = mode,
                FolderPath = (folderPath ?? string.Empty).Trim()
            };
        }
    }
}
