/*
 * Enumerates the states a status card can take, ranging from off and not set up through watching
 * and paused to read and file errors; Off is the zero default.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// The banner's own state.
    /// </summary>
    public enum EyeSuiteCardState
    {
        Off,

        NotSetUp,

        Starting,

        Watching,

        Restarting,

        Stopped,


        Paused,

        HistoryPaused,


        NotSending,

        CouldNotRead,

        FilesNotFound,

        RecreatingPrintouts
    }
}
