/*
 * Looks up the packaged Windows startup task by its fixed id, stores its state in app settings and
 * writes diagnostics through the App diagnostic methods. After a login it asks Windows to enable
 * the task at most once per package version. It returns early when lookup fails, when the task is
 * already enabled, when the user or policy has disabled it, or when stored settings show a request
 * was already made for this version. The last state seen is kept as a string that TryReadLastState
 * reads back.
 */
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel;

namespace AlbeRo.Classes
{
    public static class StartupTaskService
    {
        /// <summary>
        /// StartupTask.GetAsync looks the task up by this id, so every lookup in this class depends
        /// on it.
        /// </summary>
        public const string TaskId = "DradeZaStartupTask";

        /// <summary>
        /// This flag and the version setting below form the once-per-version marker, and both must
        /// agree before a request is skipped.
        /// </summary>
        private const string EnablementRequestedSettingName =
            "startupTaskEnablementRequested";

        private const string EnablementRequestedVersionSettingName =
            "startupTaskEnablementRequestedVersion";

        private const string LastStateSettingName = "startupTaskLastState";

        /// <summary>
        /// Forwards unchanged to RequestEnableAfterSuccessfulLoginAsync.
        /// </summary>
        public static Task RequestEnablementAfterSuccessfulLoginAsync(
            string source)
        {
            return RequestEnableAfterSuccessfulLoginAsync(source);
        }

        public static async Task RequestEnableAfterSuccessfulLoginAsync(
            string source)
        {
            // GetStartupTaskAsync has already logged any failure and returned null, so there is
            // nothing left to do.
            StartupTask startupTask = await GetStartupTaskAsync(source);

            if (startupTask == null)
            {
                return;
            }

            StartupTaskState state = startupTask.State;

            // The state is saved before any early return, so TryReadLastState reflects this check
            // whichever branch ends the method.
            SaveLastState(state);

            await AppendStateDiagnosticAsync(source, state);

            if (state == StartupTaskState.Enabled)
            {
                await App.AppendSupportDiagnosticAsync(
                    "StartupTask",
                    $"Startup task already enabled. source={NormalizeSource(source)} taskId={TaskId} state={state}");

                return;
            }

            // These two states end the method without a request, while any other state that is not
            // Enabled, such as Disabled or EnabledByPolicy, goes on to the version check.
            if (state == StartupTaskState.DisabledByUser ||
                state == StartupTaskState.DisabledByPolicy)
            {
                await App.AppendSupportDiagnosticAsync(
                    "StartupTask",
                    $"Startup task not requested because Windows reports {state}. source={NormalizeSource(source)} taskId={TaskId}");

                return;
            }

            if (WasEnablementRequestedForCurrentPackageVersion())
            {
                await App.AppendSupportDiagnosticAsync(
                    "StartupTask",
                    $"Startup task enablement was already requested for this package version. source={NormalizeSource(source)} taskId={TaskId} state={state} version={GetCurrentPackageVersion()}");

                return;
            }

            try
            {
                // The marker is written before the request, so a request that throws is still
                // counted as made for this version and is not retried until the version changes.
                MarkEnablementRequested();

                StartupTaskState newState = await startupTask.RequestEnableAsync();

                // Replaces the prior stored state with the state Windows returns after the
                // request.
                SaveLastState(newState);

                await App.AppendAuthDiagnosticAsync(
                    "StartupTaskService",
                    $"Requested Windows startup enablement. source={NormalizeSource(source)} priorState={state} newState={newState}");
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so callers never see the exception.
                await App.AppendAuthDiagnosticAsync(
                    "StartupTaskService",
                    $"Failed to request Windows startup enablement. source={NormalizeSource(source)}",
                    ex);
            }
        }

        public static Task DiagnoseAsync(string source)
        {
            return AppendCurrentStateAsync(source);
        }

        /// <summary>
        /// Runs the same lookup, state save and logging as the login path but never requests
        /// enablement.
        /// </summary>
        public static async Task AppendCurrentStateAsync(string source)
        {
            StartupTask startupTask = await GetStartupTaskAsync(source);

            if (startupTask == null)
            {
                return;
            }

            StartupTaskState state = startupTask.State;

            SaveLastState(state);

            await AppendStateDiagnosticAsync(source, state);
        }

        private static async Task<StartupTask> GetStartupTaskAsync(
            string source)
        {
            try
            {
                return await StartupTask.GetAsync(TaskId);
            }
            catch (Exception ex)
            {
                // On lookup failure the error is logged and null is returned, so both public paths
                // stop quietly.
                await App.AppendAuthDiagnosticAsync(
                    "StartupTaskService",
                    $"Failed to inspect Windows startup state. source={NormalizeSource(source)}",
                    ex);

                return null;
            }
        }

        private static Task AppendStateDiagnosticAsync(
            string source,
            StartupTaskState state)
        {
            return App.AppendAuthDiagnosticAsync(
                "StartupTaskService",
                $"Windows startup task state. source={NormalizeSource(source)} taskId={TaskId} state={state} requestedOnce={WasEnablementRequestedForCurrentPackageVersion()}");
        }

        private static bool WasEnablementRequestedForCurrentPackageVersion()
        {
            // A missing flag, a flag that does not parse as true, a missing version, or a version
            // mismatch each yield false.
            if (!App.mAppSettings.Values.TryGetValue(EnablementRequestedSettingName, out object requestedValue))
            {
                return false;
            }

            // The value is parsed through ToString, so a stored bool true gives "True", which
            // bool.TryParse accepts.
            if (!bool.TryParse(requestedValue.ToString(), out bool requested) ||
                !requested)
            {
                return false;
            }

            if (!App.mAppSettings.Values.TryGetValue(EnablementRequestedVersionSettingName, out object versionValue))
            {
                return false;
            }

            // A null version becomes empty, which can never equal the dotted version string.
            string requestedVersion =
                versionValue == null ? string.Empty : versionValue.ToString();

            string currentVersion = GetCurrentPackageVersion();

            return string.Equals(
                requestedVersion,
                currentVersion,
                StringComparison.Ordinal);
        }

        private static void MarkEnablementRequested()
        {
            App.mAppSettings.Values[
                EnablementRequestedSettingName] = true;

            App.mAppSettings.Values[
                EnablementRequestedVersionSettingName] = GetCurrentPackageVersion();
        }

        private static string GetCurrentPackageVersion()
        {
            PackageVersion version = Package.Current.Id.Version;

            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }

        private static void SaveLastState(StartupTaskState state)
        {
            App.mAppSettings.Values[
                LastStateSettingName] = state.ToString();
        }

        /// <summary>
        /// Returns the stored string, or "unknown" when the setting is missing, null, or reading it
        /// throws.
        /// </summary>
        public static string TryReadLastState()
        {
            try
            {
                if (App.mAppSettings.Values.TryGetValue(LastStateSettingName, out object value) &&
                    value != null)
                {
                    return value.ToString();
                }

                return "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// A null, empty or whitespace source is logged as "n/a".
        /// </summary>
        private static string NormalizeSource(string source)
        {
            if (!string.IsNullOrWhiteSpace(source))
            {
                return source;
            }

            return "n/a";
        }
    }
}
