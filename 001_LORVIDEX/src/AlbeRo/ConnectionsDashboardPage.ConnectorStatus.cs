/*
 * Turns the state of each inbound image connector into rows for the connections dashboard and into
 * a copyable support line, and passes patient review decisions on to the view model. Each
 * Refresh...ConnectionAsync method reads the connector service's Instance and the saved settings,
 * and stores the configured flag, health word and edge in page fields. It then builds
 * ConnectionEvidence for ConnectionGraphEvaluator and swaps that connector's row in
 * ViewModel.Connections through ReplaceConnectionRowInPlace. The Build...CopyableStatusText
 * methods read those page fields back, so they report what the latest refresh decided. The static
 * Describe, Build...Detail and Is...FailureState helpers match state words after trimming and
 * lowercasing them.
 */
namespace AlbeRo;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using AlbeRo.Classes;
using AlbeRo.Controls;
using AlbeRo.Models;
using LORVIDEX.Core.Connections;
using LORVIDEX.Core.OptosLocal;
using SQLitePCL;

public sealed partial class ConnectionsDashboardPage : Page
{
    /// <summary>
    /// Runs as an async void event handler, so an exception from the awaited call does not reach
    /// the raiser. A null event args object or a Tag that is not a PatientReviewQueueRow forwards a
    /// null row, and the view model handles that case.
    /// </summary>
    private async void QueueList_Decision(object sender, QueueDecisionEventArgs e) =>
        await ViewModel.ResolvePatientReviewRowAsync(e?.Tag as PatientReviewQueueRow, e?.Action);

    /// <summary>
    /// Unlike QueueList_Decision, makes no call at all when the sender is not a FrameworkElement or
    /// its Tag does not hold a queue row.
    /// </summary>
    private async Task ResolvePatientReviewFromSenderAsync(object sender, string action)
    {
        if (sender is not FrameworkElement element || element.Tag is not PatientReviewQueueRow patient)
        {
            return;
        }

        await ViewModel.ResolvePatientReviewRowAsync(patient, action);
    }

    /// <summary>
    /// Builds one line to paste into a support request: the view model status fields, then one
    /// block per connector, joined with " | ". Returns null when no view model is set. The helper
    /// entry always carries the "Helper: " prefix, so it is not an empty string even when
    /// HelperStatusWord is null.
    /// </summary>
    private string BuildCopyableConnectionStatusText()
    {
        if (ViewModel == null)
        {
            return null;
        }

        return JoinNonEmpty(
            " | ",
            ViewModel.ConnectionActionDetail,
            ViewModel.OverallStatusLabel,
            ViewModel.LastRefreshedText,
            "Helper: " + ViewModel.HelperStatusWord,
            ViewModel.HelperUpdatedWords,
            ViewModel.AgentSetupDetail,
            BuildOptosLocalCopyableStatusText(),
            BuildImageNet5CopyableStatusText(),
            BuildHeyexCopyableStatusText());
    }

    /// <summary>
    /// Keeps a connector's row at its place in ViewModel.Connections instead of removing and
    /// re-adding it. No existing row plus a replacement appends the replacement. An existing row
    /// with a null replacement removes that row. When both are present, the replacement overwrites
    /// the same index. An existing row no longer in the list (index -1) with a replacement appends.
    /// Null for both changes nothing.
    /// </summary>
    private void ReplaceConnectionRowInPlace(ConnectionDashboardRow existing, ConnectionDashboardRow replacement)
    {
        if (existing == null)
        {
            if (replacement != null)
            {
                ViewModel.Connections.Add(replacement);
            }
            return;
        }

        var index = ViewModel.Connections.IndexOf(existing);
        if (replacement == null)
        {
            if (index >= 0)
            {
                ViewModel.Connections.RemoveAt(index);
            }
            return;
        }

        if (index >= 0)
        {
            ViewModel.Connections[index] = replacement;
        }
        else
        {
            ViewModel.Connections.Add(replacement);
        }
    }
    /// <summary>
    /// Rebuilds the OptosLocal row. The row is dropped only when the store is both unconfigured and
    /// switched off. A store that is enabled but not configured still gets a row, reported as "not
    /// configured".
    /// </summary>
    private async Task RefreshOptosLocalConnectionAsync()
    {
        var service = OptosLocalConnectorService.Instance;
        var settings = OptosLocalConnectionSettings.FromApp();
        var enabled = App.aOptosLocalConnectorEnabled;
        var configured = settings.IsConfigured;

        // Kept for BuildOptosLocalCopyableStatusText, which reports this value instead of reading
        // the settings again.
        mOptosLocalConfigured = configured;
        ConnectionDashboardRow replacement = null;

        // A null edge makes the copyable text report "hidden". The null replacement removes any
        // existing dashboard row.
        if (!configured && !enabled)
        {
            mOptosLocalEdge = null;
            mOptosLocalHealthState = "disabled";
        }
        else
        {
            var healthState = service.CurrentHealthState;
            // Enabled with no target overrides the service's own word, so the row and the support
            // text show the missing setup.
            if (enabled && !configured)
            {
                healthState = "not configured";
            }

            mOptosLocalHealthState = healthState;
            // The service uses DateTimeOffset.MinValue for "no poll yet". Mapping it to null gives
            // "Not checked yet" and keeps MinValue out of the evidence.
            DateTimeOffset? lastPollUtc = service.LastPollUtc == DateTimeOffset.MinValue
                ? null
                : service.LastPollUtc;

            var evidence = new ConnectionEvidence
            {
                IsConfigured = configured,
                IsEnabled = enabled,
            };

            // Only "watching" records a success, stamped with the last poll time. A failure state
            // is stamped with the last poll time, or with now if no poll has run, so a failure is
            // recorded even before the first poll. Any other word, such as "starting", leaves both
            // timestamps unset.
            if (string.Equals(healthState, "watching", StringComparison.OrdinalIgnoreCase))
            {
                evidence.LastSuccessUtc = lastPollUtc;
            }
            else if (IsOptosFailureState(healthState))
            {
                evidence.LastFailureUtc = lastPollUtc ?? DateTimeOffset.UtcNow;
            }

            // Evaluated at the current UTC time with this edge kind's freshness policy. Status
            // drives StatusKind and the label, and Status/Reason appear in the copyable text.
            var evaluation = ConnectionGraphEvaluator.Evaluate(
                ConnectionEdgeKind.OptosLocalStore,
                evidence,
                EdgeFreshnessPolicy.For(ConnectionEdgeKind.OptosLocalStore),
                DateTimeOffset.UtcNow);

            mOptosLocalEdge = new ConnectionEdge
            {
                Id = OptosLocalConnectionKind,
                Kind = ConnectionEdgeKind.OptosLocalStore,
                Direction = ConnectionEdgeDirection.Inbound,
                DisplayName = "Optos local store",
                Evaluation = evaluation,
                SettingsRoute = "optos",
                Detail = BuildOptosLocalDashboardDetail(healthState, configured, enabled),
            };

            // Detail and ShortDetail share one string. The endpoint shows the target label only
            // when configured. The last-checked time uses this machine's zone and the current
            // culture's short "g" pattern.
            replacement = new ConnectionDashboardRow
            {
                Kind = OptosLocalConnectionKind,
                Name = mOptosLocalEdge.DisplayName,
                Role = "Optos Optomap",
                Direction = "INBOUND",
                Endpoint = configured ? settings.TargetLabel : "Choose database folder or file",
                StatusKind = ToDashboardStatus(evaluation.Status),
                StatusLabel = BuildStatusLabel(evaluation, fallbackWhenUnknown: "Not checked"),
                Detail = mOptosLocalEdge.Detail,
                ShortDetail = mOptosLocalEdge.Detail,
                LastActivityText = lastPollUtc.HasValue
                    ? "Last checked " + lastPollUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                    : "Not checked yet",
                MetricText = service.IngestedCount + " copied · " + service.ErrorCount + " issues",
                IsConnectionEnabled = enabled,
                AuditActionLabel = "Read-only source",
            };
        }

        // Rows are matched on Kind without regard to case, and ?. skips null rows. If several rows
        // share the kind, only the first one is replaced.
        var existing = ViewModel.Connections.FirstOrDefault(
            row => string.Equals(row?.Kind, OptosLocalConnectionKind, StringComparison.OrdinalIgnoreCase));
        ReplaceConnectionRowInPlace(existing, replacement);
    }

    /// <summary>
    /// Follows the same flow as the OptosLocal refresh, but with two lanes: the connector counts as
    /// enabled when either the photo lane or the OCT lane is on. The work runs synchronously and a
    /// completed task is returned. While mIsImageNet5RefreshRunning is set, a call returns at once
    /// with no change. The finally block clears the flag, so an exception cannot block later
    /// refreshes.
    /// </summary>
    private Task RefreshImageNet5ConnectionAsync()
    {
        if (mIsImageNet5RefreshRunning)
        {
            return Task.CompletedTask;
        }

        mIsImageNet5RefreshRunning = true;
        try
        {
            var settings = ImageNet5ConnectionSettings.FromApp();
            var enabled = App.aImageNet5ConnectorEnabled || App.aImageNet5OctEnabled;
            var configured = settings.IsConfigured;
            mImageNet5Configured = configured;
            ConnectionDashboardRow replacement = null;

            if (!configured && !enabled)
            {
                mImageNet5Edge = null;
                mImageNet5HealthState = "disabled";
            }
            else
            {
                var service = AlbeRo.Classes.ImageNet5ConnectorService.Instance;
                // Configured but switched off forces the word "disabled" in place of the service's
                // state.
                var healthState = enabled ? service.CurrentHealthState : "disabled";
                if (enabled && !configured)
                {
                    healthState = "not configured";
                }

                // The OCT lane state counts only while the OCT lane is on. Null keeps it out of
                // the evidence and the detail below.
                string failedOctLaneState = App.aImageNet5OctEnabled ? service.OctLaneState : null;
                mImageNet5HealthState = healthState;
                DateTimeOffset? lastPollUtc = service.LastPollUtc == DateTimeOffset.MinValue
                    ? null
                    : service.LastPollUtc;

                var evidence = new ConnectionEvidence
                {
                    IsConfigured = configured,
                    IsEnabled = enabled,
                };

                // An OCT lane failure outranks a healthy main state. Example: health "watching"
                // with OCT lane "oct root missing" sets octFailed to true. No success is recorded,
                // LastFailureUtc is stamped, and the detail gains an OCT sentence.
                var octFailed = failedOctLaneState != null && IsImageNet5FailureState(failedOctLaneState);
                if (string.Equals(healthState, "watching", StringComparison.OrdinalIgnoreCase) && !octFailed)
                {
                    evidence.LastSuccessUtc = lastPollUtc;
                }
                else if (IsImageNet5FailureState(healthState) || octFailed)
                {
                    evidence.LastFailureUtc = lastPollUtc ?? DateTimeOffset.UtcNow;
                }

                var evaluation = ConnectionGraphEvaluator.Evaluate(
                    ConnectionEdgeKind.ImageNet5Database,
                    evidence,
                    EdgeFreshnessPolicy.For(ConnectionEdgeKind.ImageNet5Database),
                    DateTimeOffset.UtcNow);

                mImageNet5Edge = new ConnectionEdge
                {
                    Id = ImageNet5ConnectionKind,
                    Kind = ConnectionEdgeKind.ImageNet5Database,
                    Direction = ConnectionEdgeDirection.Inbound,
                    DisplayName = "IMAGEnet 5 database",
                    Evaluation = evaluation,
                    SettingsRoute = ImageNet5SettingsRoute,
                    Detail = BuildImageNet5DashboardDetail(healthState, octFailed ? failedOctLaneState : null, configured, enabled),
                };

                // The metric counts copied photos and converted OCT scans rather than issues. The
                // label comes from BuildImageNet5StatusLabel rather than the shared
                // BuildStatusLabel.
                replacement = new ConnectionDashboardRow
                {
                    Kind = ImageNet5ConnectionKind,
                    Name = mImageNet5Edge.DisplayName,
                    Role = "Topcon IMAGEnet (photos + OCT)",
                    Direction = "INBOUND",
                    Endpoint = configured ? settings.TargetLabel : "Enter server and database in Config > IMAGEnet",
                    StatusKind = ToDashboardStatus(evaluation.Status),
                    StatusLabel = BuildImageNet5StatusLabel(evaluation),
                    Detail = mImageNet5Edge.Detail,
                    ShortDetail = mImageNet5Edge.Detail,
                    LastActivityText = lastPollUtc.HasValue
                        ? "Last checked " + lastPollUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                        : "Not checked yet",
                    MetricText = service.IngestedCount + " copied · " + service.OctConvertedCount + " OCT converted",
                    IsConnectionEnabled = enabled,
                    AuditActionLabel = "Read-only source",
                };
            }

            var existing = ViewModel.Connections.FirstOrDefault(
                row => string.Equals(row?.Kind, ImageNet5ConnectionKind, StringComparison.OrdinalIgnoreCase));
            ReplaceConnectionRowInPlace(existing, replacement);
        }
        finally
        {
            mIsImageNet5RefreshRunning = false;
        }

        return Task.CompletedTask;
    }
    /// <summary>
    /// Matching uses the trimmed, lowercased word, so " Login Failed " counts as a failure.
    /// "watching", "starting", "stopped", "disabled" and unknown words return false, so the refresh
    /// writes no failure timestamp for them.
    /// </summary>
    private static bool IsImageNet5FailureState(string healthState)
    {
        return (healthState ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "not configured" => true,
            "database unreachable" => true,
            "login failed" => true,
            "schema not recognized" => true,
            "store root missing" => true,
            "oct root missing" => true,
            "oct archive folder missing" => true,
            "access denied" => true,
            "copy failed" => true,
            "oct decode failed" => true,
            "autosave disabled" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Ok reads "Watching". Warn reads "Enter connection" only for the NotConfigured reason and
    /// "Check status" otherwise. Err reads "Needs attention". Any other status reads "Off" for the
    /// Disabled reason, else "Not checked", and a null evaluation also reads "Not checked".
    /// </summary>
    private static string BuildImageNet5StatusLabel(ConnectionEdgeEvaluation evaluation)
    {
        if (evaluation == null)
        {
            return "Not checked";
        }

        return evaluation.Status switch
        {
            ConnectionEdgeStatus.Ok => "Watching",
            ConnectionEdgeStatus.Warn =>
                evaluation.Reason == ConnectionEdgeReason.NotConfigured ? "Enter connection" : "Check status",
            ConnectionEdgeStatus.Err => "Needs attention",
            _ => evaluation.Reason == ConnectionEdgeReason.Disabled ? "Off" : "Not checked",
        };
    }

    /// <summary>
    /// Setup is checked before health. Unconfigured and then switched-off connectors get fixed
    /// guidance, so the "disabled" word set by the refresh never reaches DescribeImageNet5State. A
    /// failed OCT lane adds a sentence only when its word differs from the main state: main "copy
    /// failed" with OCT "copy failed" yields one sentence, not the same text twice.
    /// </summary>
    private static string BuildImageNet5DashboardDetail(string healthState, string failedOctLaneState, bool configured, bool enabled)
    {
        if (!configured)
        {
            return "IMAGEnet connection not entered. Open Config > IMAGEnet and enter the SQL Server, database and login.";
        }

        if (!enabled)
        {
            return "IMAGEnet watching is off. Open Config > IMAGEnet to turn a lane on.";
        }

        var detail = DescribeImageNet5State(healthState);
        if (failedOctLaneState != null && !string.Equals(failedOctLaneState, healthState, StringComparison.OrdinalIgnoreCase))
        {
            detail = detail + " OCT: " + DescribeImageNet5State(failedOctLaneState);
        }

        return detail;
    }

    /// <summary>
    /// Uses the same trimmed, lowercase matching as IsImageNet5FailureState. Unknown words get the
    /// default waiting-to-start text.
    /// </summary>
    private static string DescribeImageNet5State(string healthState)
    {
        return (healthState ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "watching" => "Watching IMAGEnet for new photos and scans. DradeZa only reads from it.",
            "starting" => "Starting the IMAGEnet connection.",
            "stopped" => "IMAGEnet watching is waiting to start (it runs while signed in to DradeZa).",
            "autosave disabled" => "IMAGEnet watching needs AutoSave turned on in DradeZa settings.",
            "not configured" => "IMAGEnet connection incomplete. Open Config > IMAGEnet and finish the SQL Server, database and login.",
            "database unreachable" => "Can't reach the IMAGEnet SQL Server. Open Config > IMAGEnet and check the server name.",
            "login failed" => "The IMAGEnet SQL Server rejected the login or database name. Open Config > IMAGEnet: run "
                              + "CONNECT-ImageNet.cmd"
                              + " on the IMAGEnet PC (Get the setup file) and paste the new setup code.",
            "schema not recognized" => "This IMAGEnet database layout isn't recognized. Send support log.",
            "store root missing" => "An IMAGEnet image folder can't be opened. Open Config > IMAGEnet, Test connection, and grant the folder.",
            "oct root missing" => "The IMAGEnet OCT data folder can't be opened. Open Config > IMAGEnet, Test connection, and grant it.",
            "oct archive folder missing" => "The OCT archive folder can't be opened. Open Config > IMAGEnet and pick the archive folder again.",
            "access denied" => "No permission to read an IMAGEnet folder. Open Config > IMAGEnet and grant the folder again.",
            "copy failed" => "DradeZa couldn't copy from IMAGEnet. Open Config > IMAGEnet or send support log.",
            "oct decode failed" => "An OCT scan couldn't be converted. Send support log.",
            _ => "IMAGEnet watching is waiting to start. Open Config > IMAGEnet or send support log.",
        };
    }

    /// <summary>
    /// Numbers use the invariant culture and the poll time a fixed pattern, so the text reads the
    /// same on any locale. The edge status and configured flag come from the last refresh, while
    /// counters and lane states are read live from the service. The two can therefore differ if the
    /// service has changed since then.
    /// </summary>
    private string BuildImageNet5CopyableStatusText()
    {
        var service = AlbeRo.Classes.ImageNet5ConnectorService.Instance;
        var settings = ImageNet5ConnectionSettings.FromApp();
        var dbDiag = service.CurrentDatabaseDiagnostics;
        // A null edge means the last refresh hid the row, or that no refresh has run yet.
        var edgeStatus = mImageNet5Edge?.Evaluation == null
            ? "hidden (not configured and disabled)"
            : mImageNet5Edge.Evaluation.Status + "/" + mImageNet5Edge.Evaluation.Reason;
        // ToLocalTime converts to this machine's zone. The zzz suffix records that offset, so it
        // can be compared with clinicUtcOffset.
        var lastPollLocal = service.LastPollUtc == DateTimeOffset.MinValue
            ? "never"
            : service.LastPollUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);

        // Missing settings print as defaults: a null backfill window shows "today", a null OCT
        // encoding "lossless", and a blank archive folder "(none)". Readability of the archive
        // folder has three states: true or false append " (readable)" or " (unreadable)", and null
        // appends nothing. Walks print as position/total, for example 120/480. The health entry
        // prefers the word fixed by the last refresh, which includes its overrides, and uses the
        // service state only before the first refresh.
        return "IMAGEnet 5 database: " + JoinNonEmpty(
            "; ",
            "edge=" + edgeStatus,
            "configured=" + mImageNet5Configured,
            "photosEnabled=" + App.aImageNet5ConnectorEnabled,
            "octEnabled=" + App.aImageNet5OctEnabled,
            "target=" + (settings.IsConfigured ? settings.TargetLabel : "(incomplete)"),
            "authMode=" + settings.AuthMode,
            "health=" + (mImageNet5HealthState ?? service.CurrentHealthState ?? "unknown"),
            "octLane=" + (service.OctLaneState ?? "unknown"),
            "lastPollClinicLocal=" + lastPollLocal,
            "backfillWindow=" + (App.aImageNet5BackfillWindow ?? "today"),
            "backfillOrder=" + (App.aProcessNewestFirst ? "newest" : "oldest"),
            "ingested=" + service.IngestedCount.ToString(CultureInfo.InvariantCulture),
            "parked=" + service.ParkedCount.ToString(CultureInfo.InvariantCulture),
            "skipped=" + service.SkippedCount.ToString(CultureInfo.InvariantCulture),
            "photoFileMissing=" + service.PhotoFileMissingCount.ToString(CultureInfo.InvariantCulture),
            "errors=" + service.ErrorCount.ToString(CultureInfo.InvariantCulture),
            "octConverted=" + service.OctConvertedCount.ToString(CultureInfo.InvariantCulture),
            "octFrames=" + service.OctFramesCount.ToString(CultureInfo.InvariantCulture),
            "octBytes=" + service.OctBytesCount.ToString(CultureInfo.InvariantCulture),
            "octMissingFile=" + service.OctSkippedMissingFile.ToString(CultureInfo.InvariantCulture),
            "octNoRoot=" + service.OctSkippedNoRoot.ToString(CultureInfo.InvariantCulture),
            "octArchivedConverted=" + service.OctArchivedConvertedCount.ToString(CultureInfo.InvariantCulture),
            "octArchivedNoFolder=" + service.OctArchivedNoFolderCount.ToString(CultureInfo.InvariantCulture),
            "octArchiveFileMissing=" + service.OctArchiveFileMissingCount.ToString(CultureInfo.InvariantCulture),
            "octArchiveFolder=" + (string.IsNullOrWhiteSpace(App.aImageNet5OctArchiveFolder)
                ? "(none)"
                : App.aImageNet5OctArchiveFolder)
                + (service.OctArchiveFolderReadable == true ? " (readable)" : service.OctArchiveFolderReadable == false ? " (unreadable)" : string.Empty),
            "octWalk=" + service.OctWalkPosition.ToString(CultureInfo.InvariantCulture) + "/" + service.OctWalkTotal.ToString(CultureInfo.InvariantCulture),
            "photoWalk=" + service.PhotoWalkPosition.ToString(CultureInfo.InvariantCulture) + "/" + service.PhotoWalkTotal.ToString(CultureInfo.InvariantCulture),
            "workingHistoryBacklog=" + service.WorkingHistoryBacklog.ToString(CultureInfo.InvariantCulture),
            "historyBacklogCap=" + service.HistoryBacklogCap.ToString(CultureInfo.InvariantCulture),
            "historyHeld=" + (service.HistoryHeldForUploadsState ? "uploads" : "no"),
            "octSkippedWindow=" + service.OctSkippedWindowCount.ToString(CultureInfo.InvariantCulture),
            "photoSkippedOctSession=" + service.SkippedOctFundusCount.ToString(CultureInfo.InvariantCulture),
            "octDecodeFailed=" + service.OctDecodeFailed.ToString(CultureInfo.InvariantCulture),
            "owedPhotos=" + service.OwedPhotoCount.ToString(CultureInfo.InvariantCulture),
            "owedOct=" + service.OwedOctCount.ToString(CultureInfo.InvariantCulture),
            "octIdentityMismatch=" + service.OctIdentityMismatchCount.ToString(CultureInfo.InvariantCulture),
            "segmentationExtracted=" + service.SegmentationExtractedCount.ToString(CultureInfo.InvariantCulture),
            "octEncoding=" + (App.aImageNet5OctEncoding ?? "lossless"),
            "octAveraging=" + App.aImageNet5OctAveraging.ToString(CultureInfo.InvariantCulture),
            "octJpegQuality=" + App.aImageNet5OctJpegQuality.ToString(CultureInfo.InvariantCulture),
            "clinicTimeZone=" + service.ClinicTimeZoneId,
            "clinicUtcOffset=" + FormatUtcOffset(service.ClinicTimeZoneOffset),
            dbDiag == null ? "databaseDiagnostics=unavailable" : dbDiag.ToSupportText());
    }

    /// <summary>
    /// An unconfigured folder and the "path missing" state share one guidance text. A switched-off
    /// folder returns before the state word is read.
    /// </summary>
    private static string BuildOptosAdvanceDashboardDetail(string healthState, bool configured, bool enabled)
    {
        if (!configured)
        {
            return "OptosAdvance folder not found. Open Config > Optos and choose OptosAdvance folder.";
        }

        if (!enabled)
        {
            return "OptosAdvance folder watching is off. Open Config > Optos to turn it on.";
        }

        return (healthState ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "watching" => "Watching the OptosAdvance folder. DradeZa only copies from it.",
            "path missing" => "OptosAdvance folder not found. Open Config > Optos and choose OptosAdvance folder.",
            "access denied" => "No permission to read the OptosAdvance folder. Open Config > Optos and choose OptosAdvance folder.",
            "copy failed" => "DradeZa couldn't copy from the OptosAdvance folder. Open Config > Optos or send support log.",
            "starting" => "Starting OptosAdvance folder watching.",
            _ => "OptosAdvance folder watching is waiting to start. Open Config > Optos or send support log.",
        };
    }

    /// <summary>
    /// Each value taken from the database diagnostics falls back to "unavailable" when the service
    /// has none, and a blank DatabaseVersion reads "version unavailable". Row counts are packed
    /// into one databaseCounts entry, for example
    /// patients:10,sessions:25,images:80,coherentChains:78, so they stay together in the joined
    /// text.
    /// </summary>
    private string BuildOptosLocalCopyableStatusText()
    {
        var service = OptosLocalConnectorService.Instance;
        var dbDiag = service.CurrentDatabaseDiagnostics;
        var edgeStatus = mOptosLocalEdge?.Evaluation == null
            ? "hidden (not configured and disabled)"
            : mOptosLocalEdge.Evaluation.Status + "/" + mOptosLocalEdge.Evaluation.Reason;
        var lastPollLocal = service.LastPollUtc == DateTimeOffset.MinValue
            ? "never"
            : service.LastPollUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
        var dbVersion = dbDiag == null || string.IsNullOrWhiteSpace(dbDiag.DatabaseVersion)
            ? "version unavailable"
            : dbDiag.DatabaseVersion;

        return "Optos local store: " + JoinNonEmpty(
            "; ",
            "edge=" + edgeStatus,
            "configured=" + mOptosLocalConfigured,
            "enabled=" + App.aOptosLocalConnectorEnabled,
            "health=" + (mOptosLocalHealthState ?? service.CurrentHealthState ?? "unknown"),
            "lastPollClinicLocal=" + lastPollLocal,
            "ingested=" + service.IngestedCount.ToString(CultureInfo.InvariantCulture),
            "parked=" + service.ParkedCount.ToString(CultureInfo.InvariantCulture),
            "errors=" + service.ErrorCount.ToString(CultureInfo.InvariantCulture),
            "eyeMismatchCount=" + service.EyeMismatchCount.ToString(CultureInfo.InvariantCulture),
            "databaseVersion=" + dbVersion,
            "jetFormat=" + (dbDiag?.JetVersionLabel ?? "unavailable"),
            "schemaFingerprint=" + (dbDiag?.SchemaFingerprint ?? "unavailable"),
            "capabilities=" + (dbDiag?.CapabilitySummary ?? "unavailable"),
            dbDiag == null
                ? "databaseCounts=unavailable"
                : "databaseCounts=patients:" + dbDiag.PatientRowCount.ToString(CultureInfo.InvariantCulture)
                    + ",sessions:" + dbDiag.SessionRowCount.ToString(CultureInfo.InvariantCulture)
                    + ",images:" + dbDiag.ImageRowCount.ToString(CultureInfo.InvariantCulture)
                    + ",coherentChains:" + dbDiag.CoherentImageChainCount.ToString(CultureInfo.InvariantCulture),
            "databaseHealthErrors=" + JoinOptosDiagnosticItems(dbDiag?.Errors),
            "databaseHealthWarnings=" + JoinOptosDiagnosticItems(dbDiag?.Warnings),
            "databaseEyeMismatchCount=" + (dbDiag == null ? "unavailable" : dbDiag.EyeMismatchCount.ToString(CultureInfo.InvariantCulture)),
            "clinicTimeZone=" + service.ClinicTimeZoneId,
            "clinicUtcOffset=" + FormatUtcOffset(service.ClinicTimeZoneOffset));
    }

    /// <summary>
    /// Trims each value and drops null or blank ones. An empty result, including a null input,
    /// reads "none". Example: [" disk locked ", "", null] gives "disk locked", and two kept items
    /// are joined with " / ".
    /// </summary>
    private static string JoinOptosDiagnosticItems(IEnumerable<string> values)
    {
        var kept = (values ?? Enumerable.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToArray();

        return kept.Length == 0 ? "none" : string.Join(" / ", kept);
    }

    /// <summary>
    /// Duration drops the sign so the hours and minutes print as positive two-digit parts, and the
    /// sign comes from the original value. So -4:30 gives "-04:30" and zero gives "+00:00". Only
    /// the Hours and Minutes parts are used, so whole days and seconds are dropped.
    /// </summary>
    private static string FormatUtcOffset(TimeSpan offset)
    {
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        var absolute = offset.Duration();
        return sign + absolute.Hours.ToString("00", CultureInfo.InvariantCulture) + ":" + absolute.Minutes.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the same trimmed, lowercase matching as IsImageNet5FailureState, over the Heyex state
    /// words.
    /// </summary>
    private static bool IsHeyexFailureState(string healthState)
    {
        return (healthState ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "not configured" => true,
            "wrong folder" => true,
            "database unreadable" => true,
            "store root missing" => true,
            "access denied" => true,
            "decode failed" => true,
            "copy failed" => true,
            "autosave disabled" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Unconfigured and switched-off folders return fixed guidance before the state is read. "not
    /// configured" and "store root missing" share one text, and unknown words get the
    /// waiting-to-start default.
    /// </summary>
    private static string BuildHeyexDashboardDetail(string healthState, bool configured, bool enabled)
    {
        if (!configured)
        {
            return "HEYEX patient folder not chosen. Open Config > HEYEX and choose the folder that holds the .pat folders.";
        }

        if (!enabled)
        {
            return "HEYEX folder watching is off. Open Config > HEYEX to turn it on.";
        }

        return (healthState ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "watching" => "Watching the HEYEX patient folders. DradeZa only reads them; OCT scans become DICOM here.",
            "not configured" => "HEYEX patient folder not found. Open Config > HEYEX and choose the folder again.",
            "store root missing" => "HEYEX patient folder not found. Open Config > HEYEX and choose the folder again.",
            "access denied" => "No permission to read the HEYEX patient folder. Open Config > HEYEX and choose the folder again.",
            "copy failed" => "DradeZa couldn't hand a HEYEX scan to its pipeline. Open Config > HEYEX or send support log.",
            "decode failed" => "A HEYEX scan couldn't be converted; it was set aside. Send support log if this repeats.",
            "autosave disabled" => "HEYEX watching needs AutoSave turned on in DradeZa settings.",
            "starting" => "Starting HEYEX folder watching.",
            _ => "HEYEX folder watching is waiting to start. Open Config > HEYEX or send support log.",
        };
    }
}
