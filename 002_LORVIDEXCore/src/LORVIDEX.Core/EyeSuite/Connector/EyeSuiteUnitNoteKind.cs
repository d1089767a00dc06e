namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// The unit-level notice set, one entry per distinct cause.
    /// </summary>
    public enum EyeSuiteUnitNoteKind
    {
        DatabaseSlow,

        ReadFailed,

        PrintFailed,

        CloudSlow,

        HandOffFailed,

        ChartUncertain,

        OwnPrintoutHeld,

        PrintedCopy
    }
}
