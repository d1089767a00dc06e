using System.Threading;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;

namespace AlbeRo.Classes
{
    /// <summary>What the table's cloud check (FillCloudAsync) runs with: the connector's run and EyeSuite's database options.</summary>
    public sealed partial class EyeSuiteConnectorService
    {
        private static readonly CancellationTokenSource sNotRunning = new CancellationTokenSource();

        /// <summary>The connector's run: cancelled when it stops. While it is not running, a source nothing cancels.</summary>
        private CancellationTokenSource Cancellation
        {
            get
            {
                lock (mTimerLock)
                    return mRunCts ?? sNotRunning;
            }
        }

        /// <summary>The options for reading EyeSuite's database with the saved server and password; null while EyeSuite is not set up.</summary>
        private MySqlConnectionOptions SqlOptions()
        {
            EyeSuiteConnectionSettings settings = CurrentSettings();
            if (!settings.IsUsable)
                return null;
            string password;
            if (!EyeSuiteCredentials.TryGet(settings.User, out password))
                password = null;
            return settings.ToOptions(password, ConnectTimeout, SocketReadTimeout, QueryTimeout);
        }
    }
}
