using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace AlbeRo.ViewModels
{
    /// <summary>
    /// The helper card's set-up runs (auto sign-in, crash reports): one run at a time for the whole app, its status
    /// line kept while it runs and shown on the dashboard that is on screen.
    /// </summary>
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>Makes this dashboard the one the set-up runs report to (true when its page opens), or lets it go.</summary>
        public void MarkAutoSignInCurrent(bool current)
        {
            if (current)
            {
                sAutoSignInCurrent = this;
                if (sAutoSignInSetupRunning)
                {
                    AgentAutoSignInSetupStatus = sAutoSignInStatusText;
                }

                if (sCrashReportsSetupRunning)
                {
                    AgentCrashReportsSetupStatus = sCrashReportsStatusText;
                }
            }
            else if (ReferenceEquals(sAutoSignInCurrent, this))
            {
                sAutoSignInCurrent = null;
            }
        }

        /// <summary>The auto sign-in set-up's status line: kept for the run and shown on the dashboard on screen.</summary>
        private static void SetAutoSignInStatus(string text)
        {
            sAutoSignInStatusText = text ?? string.Empty;
            ConnectionsDashboardViewModel current = sAutoSignInCurrent;
            if (current != null)
            {
                current.AgentAutoSignInSetupStatus = sAutoSignInStatusText;
            }
        }

        /// <summary>The crash-reports set-up's status line, on this dashboard and on the one on screen.</summary>
        private void SetCrashReportsStatus(string text)
        {
            sCrashReportsStatusText = text ?? string.Empty;
            AgentCrashReportsSetupStatus = sCrashReportsStatusText;
            ConnectionsDashboardViewModel current = sAutoSignInCurrent;
            if (current != null && !ReferenceEquals(current, this))
            {
                current.AgentCrashReportsSetupStatus = sCrashReportsStatusText;
            }
        }

        /// <summary>True when the agent's answer says it opened the scripts folder in Explorer.</summary>
        private static bool AgentOpenedExplorer(string agentDetail)
        {
            return !string.IsNullOrWhiteSpace(agentDetail)
                && agentDetail.IndexOf("explorer", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
