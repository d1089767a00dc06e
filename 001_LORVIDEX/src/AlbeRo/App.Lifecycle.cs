using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Classes;
using LORVIDEX.Core.Diagnostics;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.ExtendedExecution;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    /// <summary>
    /// The launch bridge (ActivateMainWindowAsync → LaunchCoreAsync in App.Launching.cs), the
    /// root frame's handlers, extended execution, the session breadcrumb, the suspend timeline and
    /// the startup replay of outstanding storage-commitment event reports.
    /// </summary>
    public sealed partial class App : Application
    {
        private const int StorageCommitmentStartupReplayBatchSize = 50;

        private static int aStorageCommitmentStartupReplayStarted;
        private static SessionBreadcrumbStore sBreadcrumbs;

        /// <summary>The package is the beta channel ("DradeZa Beta").</summary>
        public static bool isBetaVersion;

        /// <summary>Local mode: the app works without a cloud account.</summary>
        public static bool local;

        /// <summary>One activation at a time: launch, startup task and protocol share the window.</summary>
        private readonly SemaphoreSlim _activationGate = new SemaphoreSlim(1, 1);

        private ExtendedExecutionSession _extendedExecutionSession;

        /// <summary>
        /// Every activation ends here: it runs the launch body and reports a failure to the
        /// support log and telemetry before the activation ends.
        /// </summary>
        private async Task ActivateMainWindowAsync(string arguments, ApplicationExecutionState previousExecutionState, string activationSource)
        {
            try
            {
                await LaunchCoreAsync(activationSource, previousExecutionState, arguments ?? string.Empty);
            }
            catch (Exception ex)
            {
                LogTelemetry("LaunchFailed", ex, new Dictionary<string, string> { { "source", activationSource } });
                await AppendSupportDiagnosticAsync("Startup", activationSource + " could not open the main window.", ex);
            }
        }

        /// <summary>Activations other than the startup task (a protocol link) open the window like a launch.</summary>
        private async void dup(IActivatedEventArgs e)
        {
            var protocol = e as ProtocolActivatedEventArgs;
            string arguments = protocol?.Uri != null ? protocol.Uri.Query.TrimStart('?') : string.Empty;
            await ActivateMainWindowAsync(arguments, e.PreviousExecutionState, "App.OnActivated." + e.Kind);
        }

        /// <summary>Writes one startup line to the support log (category Startup).</summary>
        public static void AppendStartupTrace(string message, Exception exception = null)
        {
            _ = AppendSupportDiagnosticAsync("Startup", message, exception);
        }

        /// <summary>Reads the package version once, for telemetry and the About box.</summary>
        private static void InitializeBuildIdentity()
        {
            try
            {
                PackageVersion v = Package.Current.Id.Version;
                version = string.Join(".", v.Major, v.Minor, v.Build, v.Revision);
            }
            catch
            {
                version = string.Empty;
            }
            aTelemetry.Context.Component.Version = version;
        }

        private void OnNavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            throw new Exception("Failed to load Page " + e.SourcePageType.FullName);
        }

        /// <summary>Each page shown hands the coordinator a chance to start what the session needs.</summary>
        private void RootFrame_Navigated(object sender, NavigationEventArgs e)
        {
            aCurrentView = e.SourcePageType;
            _ = ClientRuntimeCoordinator.HandleNavigationAsync(sender as Frame, e.SourcePageType, "App.RootFrame_Navigated");
        }

        /// <summary>Asks for extended execution once the window is up, so the connectors keep running.</summary>
        private Task EnsureExtendedExecutionAfterLaunchAsync(string source)
        {
            return KeepExtendedExecutionUntilResolvedAsync(source);
        }

        private Task PreventFromSuspending()
        {
            return RequestConnectorExtendedExecutionAsync();
        }

        private void SessionRevoked(object sender, ExtendedExecutionRevokedEventArgs args)
        {
            var session = _extendedExecutionSession;
            _extendedExecutionSession = null;
            session?.Dispose();
            AppendStartupTrace("Extended execution revoked. reason=" + args.Reason);
        }

        /// <summary>Samples the crash-surviving breadcrumb; a suspend marks the session ended.</summary>
        private Task WriteSessionBreadcrumbAsync(bool isSuspend)
        {
            return Task.Run(() =>
            {
                try
                {
                    double memoryMB = GC.GetTotalMemory(false) / (1024.0 * 1024.0);
                    if (sBreadcrumbs == null)
                    {
                        sBreadcrumbs = new SessionBreadcrumbStore(ApplicationData.Current.LocalFolder.Path);
                        SessionBreadcrumb previous = sBreadcrumbs.Start(aTelemetry.Context.Session.Id, aSessionStartedAtUtc, UiSection, memoryMB);
                        if (previous != null)
                        {
                            _ = AppendSupportDiagnosticAsync("Lifecycle", "The previous session ended without a suspend. section=" + previous.Section + " lastUtc=" + previous.Utc.ToString("o"));
                        }
                    }
                    sBreadcrumbs.Sample(DateTimeOffset.UtcNow, UiSection, memoryMB, isSuspend);
                }
                catch (Exception ex)
                {
                    _ = AppendSupportDiagnosticAsync("Lifecycle", "Session breadcrumb not written.", ex);
                }
            });
        }

        /// <summary>Begins the write-ahead timeline of this suspension in the diagnostics folder.</summary>
        private static SuspendTimeline BeginSuspendTimeline(DateTimeOffset deadline)
        {
            string folder;
            try
            {
                folder = Path.Combine(ApplicationData.Current.LocalFolder.Path, aAppDataRootPath, aDiagnosticsPath);
            }
            catch
            {
                folder = null;
            }
            var timeline = new SuspendTimeline(folder);
            timeline.Begin(deadline, "section=" + UiSection);
            return timeline;
        }

        /// <summary>Replays, once per process, the event reports still owed from an earlier run.</summary>
        internal static Task ReplayOutstandingStorageCommitmentTransactionsAsync()
        {
            return Task.Run(RunStorageCommitmentStartupReplayAsync);
        }

        private static string NormalizeStorageCommitmentReplayText(string text, string fallback)
        {
            return string.IsNullOrWhiteSpace(text) ? fallback : text.Trim().Replace('\r', ' ').Replace('\n', ' ');
        }

        private static string DescribeStorageCommitmentReplayDestination(LocalDicomStorageCommitmentTransactionRecord transaction)
        {
            if (transaction == null)
            {
                return "(none)";
            }
            return string.Format("{0}@{1}:{2}",
                NormalizeStorageCommitmentReplayText(transaction.ReportDestinationAETitle, "(unknown-ae)"),
                NormalizeStorageCommitmentReplayText(transaction.ReportDestinationHost, "(unknown-host)"),
                transaction.ReportDestinationPort);
        }

        private static string BuildStorageCommitmentReplayDetail(LocalDicomStorageCommitmentReportDeliveryResult result)
        {
            return string.Format("attempted={0} delivered={1} pendingDurability={2} status={3} failure={4}",
                result.Attempted,
                result.Delivered,
                result.PendingDurability,
                NormalizeStorageCommitmentReplayText(result.ResponseStatus, "(none)"),
                NormalizeStorageCommitmentReplayText(result.FailureDetail, "(none)"));
        }
    }
}
