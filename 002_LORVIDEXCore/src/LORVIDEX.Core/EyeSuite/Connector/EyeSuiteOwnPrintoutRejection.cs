namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// Why a copy was not used.
    /// </summary>
    public enum EyeSuiteOwnPrintoutRejection
    {
        None,

        Unreadable,

        ManifestDisagrees
    }
}
