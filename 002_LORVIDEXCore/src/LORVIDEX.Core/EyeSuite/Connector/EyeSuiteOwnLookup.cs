namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// What one eye's lookup found.
    /// </summary>
    public enum EyeSuiteOwnLookup
    {
        NoFile,

        Found,

        NotUsable,

        ReadFailed,

        TimedOut
    }
}
