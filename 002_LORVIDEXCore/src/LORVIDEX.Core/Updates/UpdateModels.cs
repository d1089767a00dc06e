using System;

namespace LORVIDEX.Core.Updates
{
    /// <summary>
    /// What one read of the App Installer feed found about the next package, without naming
    /// the next package: an answer about whether an update is offered, not about which one.
    /// </summary>
    public enum AppInstallerFeedAvailability
    {
        /// <summary>The feed offers a strictly newer main package than this build, published strictly longer ago than the rollback window.</summary>
        UpdateAvailable,
        /// <summary>No main package strictly newer than this build, and none offered past the rollback window.</summary>
        NoUpdates,
        /// <summary>Main packages exist but none is safely offerable: none carries <c>PublishDate</c>/<c>Uri</c>, or the newest published one is not strictly past the rollback window.</summary>
        Malformed
    }
}
