namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// What one row reports.
    /// </summary>
    public enum EyeSuiteReportState
    {
        NotSent,

        Saving,

        Sent,

        InDradeZa,

        Held,

        PreviewOnly
    }
}
