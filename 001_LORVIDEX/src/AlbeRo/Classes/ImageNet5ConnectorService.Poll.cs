/*
 * Runs one polling pass. It checks the run generation, autosave, settings and working folder, then
 * honours a database back-off time and the disk-full wait. Next it loads four local ledgers, opens
 * a SQL reader and uses it for diagnostics, handoff recovery and the enabled lanes. A failure at
 * any stage is reported through SetFailureAsync or ReportDatabaseFailureAsync and ends the pass.
 * Only a pass that gets through the lanes without a database exception resets the refresh policy
 * and clears the back-off time.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        private async Task PollAsync(int generation, PollTelemetrySample telemetry)
        {
            // A run whose generation is no longer active returns before recording a poll time or
            // touching any state.
            if (!IsRunActive(generation))
            {
                return;
            }

            if (!App.aAutoSave)
            {
                SetHealthState("autosave disabled");
                return;
            }

            SetLastPollUtc(DateTimeOffset.UtcNow);
            ImageNet5ConnectionSettings settings = ImageNet5ConnectionSettings.FromApp();
            if (!settings.IsConfigured)
            {
                await SetFailureAsync("not configured", "imagenet5-not-configured", "reason=missing-fields authMode=" + settings.AuthMode, false);
                return;
            }

            // The comparison ignores case, so a change from "Main" to "main" keeps the current
            // database state and causes no reset.
            if (!string.Equals(settings.TargetLabel, mAppliedTargetLabel, StringComparison.OrdinalIgnoreCase))
            {
                mAppliedTargetLabel = settings.TargetLabel;
                ResetDatabaseState();
            }

            if (App.aWorkingFolder == null)
            {
                await SetFailureAsync("copy failed", "imagenet5-copy-failed", "phase=working-folder-missing", false);
                return;
            }

            // This single timestamp is used both for the back-off check and for the diagnostics
            // call.
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // A value of zero means there is no back-off, because a successful pass stores 0
            // further down.
            if (nowTicks < mNextDatabaseAttemptUtcTicks)
            {
                return;
            }

            if (DiskSpaceGuard.WaitingAfterDiskFull)
            {
                return;
            }

            try
            {
                await EnsurePhotoLedgerLoadedAsync();
                await EnsureOctLedgerLoadedAsync();
                await EnsureHandoffReservationsLoadedAsync();
                await EnsureOwedLoadedAsync();
            }
            catch (Exception ex)
            {
                await SetFailureAsync("copy failed", "imagenet5-copy-failed",
                    "phase=ledger-load exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture),
                    false);
                return;
            }

            // The ledger loads are awaited, so the generation is checked again before the database
            // connection is opened.
            if (!IsRunActive(generation))
            {
                return;
            }

            ImageNet5SqlReader reader;
            try
            {
                reader = await ImageNet5SqlReader.OpenAsync(settings);
            }
            catch (ImageNet5SqlException ex)
            {
                await ReportDatabaseFailureAsync("connect", ex);
                return;
            }
            catch (InvalidOperationException)
            {
                await SetFailureAsync("not configured", "imagenet5-not-configured", "reason=password-missing authMode=" + settings.AuthMode, false);
                return;
            }
            catch (Exception ex)
            {
                // Any other exception is wrapped with category Other and code 0 and tagged with
                // its type name, so it follows the same reporting path as SQL failures.
                await ReportDatabaseFailureAsync("connect-" + ex.GetType().Name, new ImageNet5SqlException(ImageNet5SqlFailureCategory.Other, 0, ex));
                return;
            }

            // Disposing the reader here closes it on every exit, including the early returns
            // inside this block.
            using (reader)
            {
                bool didWork = false;
                try
                {
                    // If diagnostics return false, the pass ends without marking the refresh as
                    // successful or clearing the back-off.
                    if (!await EnsureDiagnosticsAsync(reader, nowTicks))
                    {
                        return;
                    }

                    if (!IsRunActive(generation))
                    {
                        return;
                    }

                    await RecoverPendingWorkingHandoffsAsync(generation);

                    if (App.aImageNet5ConnectorEnabled)
                    {
                        // The |= operator keeps didWork true if either lane reported work.
                        didWork |= await PollOnceAsync(reader, generation, telemetry);
                    }

                    if (!IsRunActive(generation))
                    {
                        return;
                    }

                    if (App.aImageNet5OctEnabled)
                    {
                        didWork |= await PollOctLaneAsync(reader, generation, telemetry);
                    }
                    else
                    {
                        SetOctLaneState("disabled");
                    }
                }
                catch (ImageNet5SqlException ex)
                {
                    await ReportDatabaseFailureAsync("poll", ex);
                    return;
                }

                mDbRefreshPolicy.OnRefreshSucceeded();
                mNextDatabaseAttemptUtcTicks = 0L;

                // "watching" is set only when neither lane did work, which leaves any state set by
                // a working lane in place.
                if (!didWork && IsRunActive(generation))
                {
                    SetHealthState("watching");
                }

                if (IsRunActive(generation))
                {
                    TrackTransfers(settings, generation);
                }
            }
        }
    }
}
