namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteConnectionProblem
    {
        None,

        NotSetUp,

        InvalidSetting,

        PcNotFound,

        CannotReach,

        AccessDenied,

        PcNotAllowed,

        PcBlocked,

        DatabaseMissing,

        NotEyeSuite,

        NotAnswering,

        ServerNotSupported,

        ReadFailed,

        NotEyeSuiteMySql,

        /// <summary>The connection dropped during a pass; the next pass connects again.</summary>
        LostMidRun
    }
}
