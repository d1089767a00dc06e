/*
 * Creates pull and poll rules from the connections dashboard and builds the review items for DICOM
 * destinations and the agent's retained inbox. Each apply method checks its Can… gate, sets a busy
 * flag, clears LoadError and sends a draft to mConnectionDashboardService. It then writes a detail
 * string for the view. On success it saves the returned source AE title and rule id in the
 * pending-selection fields before awaiting RefreshAsync. The busy flag is reset in finally. The
 * builders are lazy iterators that turn the same state into DicomQueueRow items for one view and
 * QueueEntry items for another, so the two pairs must change together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AlbeRo.Models;
using AlbeRo.Services;
using Windows.ApplicationModel.Core;

namespace AlbeRo.ViewModels;

public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Builds a draft from the selected remote worklist row and its source, with IsPollRule false
    /// and at most 25 query results. Nothing is returned; the outcome reaches the view only through
    /// WorklistActionDetail and LoadError.
    /// </summary>
    internal async Task ApplyRemoteWorklistCandidatePullRuleAsync()
    {
        if (!CanApplyRemoteWorklistCandidatePullRule)
        {
            return;
        }

        // The null-forgiving operators rely on the gate above. These locals are only dereferenced
        // inside the try, so a null selection would end up in the catch rather than escape.
        var row = SelectedRemoteWorklistRow!;
        var source = SelectedRemoteWorklistSource!;
        IsWorklistBusy = true;
        LoadError = null;
        WorklistActionDetail = "Creating bounded pull rule from selected remote MWL candidate.";

        try
        {
            var result = await mConnectionDashboardService.ApplyPullRuleAsync(new ConnectionDashboardPullRuleDraft
            {
                SourceAETitle = source.SourceAETitle,
                SourceProfileId = source.ProfileId,
                SourceDisplayName = source.Name,
                IsPollRule = false,
                PatientId = row.PatientId,
                AccessionNumber = row.AccessionNumber,
                Modality = row.Modality,
                MaxQueryResults = 25
            });
            // A null result still gets default text. The note about Study Root resolution is
            // appended whether or not the rule succeeded.
            WorklistActionDetail = (result?.Detail ?? "Pull rule action completed.")
                + " Remote MWL rows do not perform Patient-level retrieve; the rule starts with Study Root query resolution.";
            // Comparing with true treats a null result as failure. The pending fields must be set
            // before RefreshAsync runs.
            if (result?.Succeeded == true)
            {
                mPendingSelectedSourceAETitle = result.SourceAETitle;
                mPendingSelectedAutomationRuleId = result.RuleId;
                await RefreshAsync();
            }
        }
        catch (Exception ex)
        {
            // The same message goes to LoadError and to the worklist detail line, so it shows in
            // both places.
            LoadError = ex.Message;
            WorklistActionDetail = "Pull rule creation failed: " + ex.Message;
        }
        finally
        {
            // Runs on success, failure and exception alike, so the busy flag cannot stay set.
            IsWorklistBusy = false;
        }
    }

    /// <summary>
    /// Always returns a result object when the gate fails or an exception is caught. Otherwise it
    /// returns the service's result unchanged, which may be null given the null-conditional checks
    /// below.
    /// </summary>
    internal async Task<ConnectionDashboardPullRuleActionResult> ApplyPullRuleAsync()
    {
        // An early rejection leaves the busy flag, LoadError and PullRuleActionDetail untouched;
        // only the returned object reports it.
        if (!CanApplyPullRule)
        {
            return new ConnectionDashboardPullRuleActionResult
            {
                Succeeded = false,
                Status = "Pull rule not applied",
                Detail = "Select a PACS or peer connection and enter a stable Patient ID, Accession, or Study UID."
            };
        }

        IsApplyingPullRule = true;
        LoadError = null;
        PullRuleActionDetail = "Applying bounded pull rule.";
        try
        {
            var result = await mConnectionDashboardService.ApplyPullRuleAsync(BuildSelectedPullRuleDraft());
            PullRuleActionDetail = BuildPullRuleActionDetail(result);
            if (result?.Succeeded == true)
            {
                mPendingSelectedSourceAETitle = result.SourceAETitle;
                mPendingSelectedAutomationRuleId = result.RuleId;
                await RefreshAsync();
            }

            return result;
        }
        catch (Exception ex)
        {
            LoadError = ex.Message;
            PullRuleActionDetail = "Pull rule setup failed: " + ex.Message;
            // SourceAETitle comes from the current selection, which may be null by now, so callers
            // must allow a null title on failure.
            return new ConnectionDashboardPullRuleActionResult
            {
                Succeeded = false,
                Status = "Pull rule setup failed",
                Detail = ex.Message,
                SourceAETitle = SelectedConnection?.SourceAETitle
            };
        }
        finally
        {
            IsApplyingPullRule = false;
        }
    }

    /// <summary>
    /// Uses the same gate, busy, refresh and exception pattern as ApplyPullRuleAsync, but with the
    /// recent-poll draft, detail text and result type.
    /// </summary>
    internal async Task<ConnectionDashboardRecentPollRuleActionResult> ApplyRecentSourcePollingRuleAsync()
    {
        if (!CanApplyRecentPollRule)
        {
            return new ConnectionDashboardRecentPollRuleActionResult
            {
                Succeeded = false,
                Status = "Recent poll rule not applied",
                Detail = "Select a PACS or peer connection and keep lookback, interval, query, study, and instance caps positive."
            };
        }

        IsApplyingRecentPollRule = true;
        LoadError = null;
        RecentPollActionDetail = "Applying recent-source poll rule.";
        try
        {
            var result = await mConnectionDashboardService.ApplyRecentSourcePollingRuleAsync(BuildSelectedRecentPollRuleDraft());
            RecentPollActionDetail = BuildRecentPollActionDetail(result);
            if (result?.Succeeded == true)
            {
                mPendingSelectedSourceAETitle = result.SourceAETitle;
                mPendingSelectedAutomationRuleId = result.RuleId;
                await RefreshAsync();
            }

            return result;
        }
        catch (Exception ex)
        {
            LoadError = ex.Message;
            RecentPollActionDetail = "Recent poll rule failed: " + ex.Message;
            return new ConnectionDashboardRecentPollRuleActionResult
            {
                Succeeded = false,
                Status = "Recent poll rule failed",
                Detail = ex.Message,
                SourceAETitle = SelectedConnection?.SourceAETitle
            };
        }
        finally
        {
            IsApplyingRecentPollRule = false;
        }
    }

    /// <summary>
    /// Yields at most one row, and only when the agent inbox is available and some count is above
    /// zero. Because it is an iterator, the counts are read when it is enumerated, not when it is
    /// called.
    /// </summary>
    private IEnumerable<DicomQueueRow> BuildAgentRetainedInboxHandoffRows()
    {
        if (!mAgentRetainedInboxAvailable)
        {
            yield break;
        }

        // Negative counts are clamped to zero, so they cannot reduce the total. For example, app
        // inbox 3 and agent pending −1 give a total of 3.
        var appLocalInbox = Math.Max(0, mAgentAppLocalStateInboxFileCount);
        var agentPending = Math.Max(0, mAgentPendingFileCount);
        if (appLocalInbox <= 0 && agentPending <= 0)
        {
            yield break;
        }

        var total = appLocalInbox + agentPending;
        // The app-side inbox takes precedence in the message. With 3 staged and 2 pending, it
        // shows the staged text followed by a sentence about the 2 pending; with 0 staged, only
        // the pending text is shown.
        var movingRows = appLocalInbox > 0
            ? FormatFileCount(appLocalInbox) + " received by the always-on agent are staged for app review. Support bundle includes the retained-inbox manifest."
            : FormatFileCount(agentPending) + " are still pending in the agent receive folder before app handoff.";
        if (appLocalInbox > 0 && agentPending > 0)
        {
            movingRows += " " + FormatFileCount(agentPending) + " are still pending in the agent receive folder.";
        }

        // The row has no real event time; TimeText shows a fixed label, and the fixed priority and
        // Warn status mark it for review.
        yield return new DicomQueueRow
        {
            Timestamp = DateTimeOffset.MinValue,
            TimeText = "Agent handoff",
            Summary = "Agent retained inbox: " + FormatFileCount(total),
            FriendlyDetail = movingRows,
            RawDetail = "agent-retained-inbox"
                + " agentPending=" + agentPending
                + " appInbox=" + appLocalInbox
                + " packages=" + mAgentAppLocalStatePackageCount
                + " detail=" + (mAgentRetainedInboxDetail ?? "(none)")
                + " manifest=support-bundle",
            SortPriority = 10,
            StatusKind = StatusKind.Warn,
            StatusLabel = "Needs review"
        };
    }

    /// <summary>
    /// A null sequence yields nothing. Only destinations that pass IsOutboxDestinationAttentionRow
    /// become rows.
    /// </summary>
    private static IEnumerable<DicomQueueRow> BuildOutboxDestinationAttentionRows(IEnumerable<ConnectionDashboardRow>? destinations)
    {
        foreach (var destination in destinations ?? Enumerable.Empty<ConnectionDashboardRow>())
        {
            if (!IsOutboxDestinationAttentionRow(destination))
            {
                continue;
            }

            // Offline wins over disabled, and disabled wins over the destination's own label. An
            // offline destination that is also disabled reads "Offline". An enabled one with a
            // blank label reads "Review".
            var stateLabel = destination.IsMarkedOffline
                ? "Offline"
                : destination.IsConnectionEnabled
                    ? NormalizeDetailValue(destination.StatusLabel) ?? "Review"
                    : "Disabled";
            // Falls back from the name to the AE title to a generic label, so Summary is never
            // built from an empty name.
            var displayName = NormalizeDetailValue(destination.Name)
                ?? NormalizeDetailValue(destination.SourceAETitle)
                ?? "DICOM destination";
            var friendlyDetail = BuildOutboxDestinationAttentionDetail(destination);
            // Offline or disabled destinations are always shown as Warn. Otherwise the
            // destination's own status kind passes through.
            var statusKind = destination.IsMarkedOffline || !destination.IsConnectionEnabled
                ? StatusKind.Warn
                : destination.StatusKind;
            yield return new DicomQueueRow
            {
                Timestamp = DateTimeOffset.MinValue,
                TimeText = NormalizeDetailValue(destination.LastActivityText) ?? "Destination status",
                Summary = "Destination review: " + displayName,
                FriendlyDetail = friendlyDetail,
                RawDetail = "outbox-destination"
                    + " sourceAETitle=" + (destination.SourceAETitle ?? "(none)")
                    + " status=" + destination.StatusKind
                    + " markedOffline=" + destination.IsMarkedOffline
                    + " enabled=" + destination.IsConnectionEnabled,
                SortPriority = 10,
                StatusKind = statusKind,
                StatusLabel = stateLabel
            };
        }
    }

    /// <summary>
    /// Mirrors BuildOutboxDestinationAttentionRows for the QueueEntry view, using the same filter,
    /// name fallback and state precedence. Any change to one should be made in the other.
    /// </summary>
    private static IEnumerable<LORVIDEX.Core.Connections.QueueEntry> BuildOutboxDestinationAttentionEntries(IEnumerable<ConnectionDashboardRow>? destinations)
    {
        foreach (var destination in destinations ?? Enumerable.Empty<ConnectionDashboardRow>())
        {
            if (!IsOutboxDestinationAttentionRow(destination))
            {
                continue;
            }

            var displayName = NormalizeDetailValue(destination.Name)
                ?? NormalizeDetailValue(destination.SourceAETitle)
                ?? "DICOM destination";
            // What uses an empty string when the detail builder returns null; Look is always set
            // so the entry is flagged.
            yield return new LORVIDEX.Core.Connections.QueueEntry
            {
                Kind = KindAttention,
                Who = displayName,
                What = BuildOutboxDestinationAttentionDetail(destination) ?? string.Empty,
                Device = displayName,
                State = destination.IsMarkedOffline
                    ? "Offline"
                    : destination.IsConnectionEnabled
                        ? NormalizeDetailValue(destination.StatusLabel) ?? "Review"
                        : "Disabled",
                Look = true,
                Raw = "outbox-destination"
                    + " sourceAETitle=" + (destination.SourceAETitle ?? "(none)")
                    + " status=" + destination.StatusKind
                    + " markedOffline=" + destination.IsMarkedOffline
                    + " enabled=" + destination.IsConnectionEnabled
            };
        }
    }

    /// <summary>
    /// Mirrors BuildAgentRetainedInboxHandoffRows with the same gating and clamping. Here the
    /// pending count goes into Extra only when both counts are positive, and Raw has no manifest
    /// suffix.
    /// </summary>
    private IEnumerable<LORVIDEX.Core.Connections.QueueEntry> BuildAgentRetainedInboxHandoffEntries()
    {
        if (!mAgentRetainedInboxAvailable)
        {
            yield break;
        }

        var appLocalInbox = Math.Max(0, mAgentAppLocalStateInboxFileCount);
        var agentPending = Math.Max(0, mAgentPendingFileCount);
        if (appLocalInbox <= 0 && agentPending <= 0)
        {
            yield break;
        }

        yield return new LORVIDEX.Core.Connections.QueueEntry
        {
            Kind = KindOther,
            Who = "Helper",
            What = appLocalInbox > 0
                ? FormatFileCount(appLocalInbox) + " waiting for the app"
                : FormatFileCount(agentPending) + " still in the helper's receive folder",
            Extra = appLocalInbox > 0 && agentPending > 0
                ? FormatFileCount(agentPending) + " more still in the helper's receive folder"
                : string.Empty,
            State = "Needs review",
            Look = true,
            Raw = "agent-retained-inbox"
                + " agentPending=" + agentPending
                + " appInbox=" + appLocalInbox
                + " packages=" + mAgentAppLocalStatePackageCount
                + " detail=" + (mAgentRetainedInboxDetail ?? "(none)")
        };
    }
}
