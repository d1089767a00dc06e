namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// What the history page reports about one manual-send request.
    /// </summary>
    public enum EyeSuiteManualSendState
    {
        None,

        Queued,

        Working,

        Done,

        Failed
    }
}
