using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using AlbeRo.Classes;
using AlbeRo.Models;
using LORVIDEX.Core.Connections;

namespace AlbeRo.ViewModels
{
    /// <summary>
    /// The dashboard's snapshot taken in (connections, worklist, presets, rules) and the inbox and outbox queues built
    /// from it: held studies needing a patient decision, files the helper still holds, destinations needing attention.
    /// </summary>
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>Takes a snapshot of the service in: every list is refilled and the selections are kept where they still exist.</summary>
        private void ApplySnapshot(ConnectionDashboardSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            string selectedAeTitle = mPendingSelectedSourceAETitle ?? SelectedConnection?.SourceAETitle;
            string selectedKind = SelectedConnection?.Kind;
            string selectedPresetId = SelectedMwlPreset?.PresetId;
            string selectedRuleId = mPendingSelectedAutomationRuleId ?? SelectedAutomationRuleRow?.RuleId;
            string selectedRemoteSource = SelectedRemoteWorklistSource?.SourceAETitle;
            mPendingSelectedSourceAETitle = null;
            mPendingSelectedAutomationRuleId = null;

            Refill(Connections, snapshot.Connections);
            Refill(Operations, snapshot.Operations);
            Refill(DeviceReadinessRows, snapshot.DeviceReadinessRows);
            Refill(Profiles, snapshot.Profiles);
            Refill(AutomationRuleRows, snapshot.AutomationRuleRows);
            Refill(WorklistRows, snapshot.WorklistRows);
            Refill(WorklistLeftOutRows, snapshot.WorklistLeftOutRows);
            Refill(MwlPresets, snapshot.MwlPresets);

            OverallStatusKind = snapshot.OverallStatusKind;
            OverallStatusLabel = snapshot.OverallStatusLabel;
            LastRefreshedText = snapshot.LastRefreshedText;
            SummaryText = snapshot.Summary;
            WorklistUnreadCount = snapshot.WorklistUnreadCount;
            WorklistSetupAeTitle = snapshot.WorklistSetupAeTitle;
            WorklistSetupAddress = snapshot.WorklistSetupAddress;
            WorklistSetupPort = snapshot.WorklistSetupPort;
            MwlProviderSetupProfile = snapshot.MwlProviderSetupProfile;
            mWorklistActivePresetId = snapshot.ActiveMwlPresetId;
            ConnectionDashboardRow listener = Connections.FirstOrDefault(row => string.Equals(row?.Kind, "local-listener", StringComparison.OrdinalIgnoreCase));
            LocalDestinationSummaryText = listener == null ? null : JoinDisplayParts(" ", listener.Name, listener.Endpoint == null ? null : "(" + listener.Endpoint + ")");

            ConnectionDashboardRow selected = selectedAeTitle != null
                ? Connections.FirstOrDefault(row => string.Equals(row?.SourceAETitle, selectedAeTitle, StringComparison.OrdinalIgnoreCase))
                : Connections.FirstOrDefault(row => selectedKind != null && string.Equals(row?.Kind, selectedKind, StringComparison.OrdinalIgnoreCase));
            SelectConnection(selected);

            SelectedMwlPreset = MwlPresets.FirstOrDefault(row => string.Equals(row?.PresetId, selectedPresetId ?? mWorklistActivePresetId, StringComparison.OrdinalIgnoreCase))
                ?? MwlPresets.FirstOrDefault(row => row?.IsActive == true)
                ?? MwlPresets.FirstOrDefault();
            SelectedAutomationRuleRow = AutomationRuleRows.FirstOrDefault(row => string.Equals(row?.RuleId, selectedRuleId, StringComparison.OrdinalIgnoreCase));
            SelectedRemoteWorklistSource = RemoteWorklistSources.FirstOrDefault(row => string.Equals(row.SourceAETitle, selectedRemoteSource, StringComparison.OrdinalIgnoreCase))
                ?? RemoteWorklistSources.FirstOrDefault();

            OnPropertyChanged(nameof(Connections));
            OnPropertyChanged(nameof(RemoteWorklistSources));
            OnPropertyChanged(nameof(WorklistListIndex));
            OnPropertyChanged(nameof(CanVerifyAll));
            ApplyQueueRows();
        }

        private static void Refill<T>(ObservableCollection<T> target, IEnumerable<T> items)
        {
            target.Clear();
            foreach (T item in items ?? Enumerable.Empty<T>())
            {
                if (item != null)
                {
                    target.Add(item);
                }
            }
        }

        /// <summary>
        /// Rebuilds the inbox (held studies waiting for a patient decision, files the helper still holds) and the outbox
        /// (destinations that are off, offline or failing) from what the dashboard knows now.
        /// </summary>
        private void ApplyQueueRows()
        {
            List<PatientReviewQueueRow> reviewRows = (PatientReviewRows ?? new ObservableCollection<PatientReviewQueueRow>()).ToList();
            List<ConnectionDashboardRow> destinations = Connections
                .Where(row => row != null && row.IsRemoteSource && !string.Equals(row.RoleKind, "modality", StringComparison.OrdinalIgnoreCase))
                .ToList();

            InboxRows = new ObservableCollection<DicomQueueRow>(
                SynthesizePatientReviewSidebarRows(reviewRows)
                    .Concat(BuildAgentRetainedInboxHandoffRows())
                    .OrderBy(row => row.SortPriority)
                    .ThenByDescending(row => row.Timestamp));
            OutboxRows = new ObservableCollection<DicomQueueRow>(
                BuildOutboxDestinationAttentionRows(destinations)
                    .OrderBy(row => row.SortPriority)
                    .ThenByDescending(row => row.Timestamp));

            InboxQueue.SetEntries(SynthesizePatientReviewQueueEntries(reviewRows).Concat(BuildAgentRetainedInboxHandoffEntries()).ToList());
            OutboxQueue.SetEntries(BuildOutboxDestinationAttentionEntries(destinations).ToList());

            DicomQueueRow newest = InboxRows.Concat(OutboxRows).Where(row => row.Timestamp > DateTimeOffset.MinValue).OrderByDescending(row => row.Timestamp).FirstOrDefault();
            RecentActivityDetail = newest == null
                ? (InboxRows.Count + OutboxRows.Count == 0 ? "Nothing is waiting in the inbox or the outbox." : null)
                : newest.TimeText + ": " + newest.Summary;

            foreach (string name in new[]
            {
                nameof(InboxListVisibility), nameof(InboxEmptyVisibility), nameof(OutboxListVisibility), nameof(OutboxEmptyVisibility),
                nameof(QueueLoadingVisibility),
            })
            {
                OnPropertyChanged(name);
            }
        }

        /// <summary>A destination needs attention when it is turned off, marked offline, or its last check failed or warned.</summary>
        private static bool IsOutboxDestinationAttentionRow(ConnectionDashboardRow destination)
        {
            return destination != null
                && (!destination.IsConnectionEnabled
                    || destination.IsMarkedOffline
                    || destination.StatusKind == StatusKind.Err
                    || destination.StatusKind == StatusKind.Error
                    || destination.StatusKind == StatusKind.Warn);
        }

        /// <summary>Why a destination is on the outbox list, and what to do about it.</summary>
        private static string BuildOutboxDestinationAttentionDetail(ConnectionDashboardRow destination)
        {
            if (destination == null)
            {
                return null;
            }

            if (!destination.IsConnectionEnabled)
            {
                return "This destination is turned off: nothing is sent to it until it is turned on again.";
            }

            if (destination.IsMarkedOffline)
            {
                return "This destination is marked offline: sends wait until it is back online.";
            }

            return JoinDisplayParts(" ",
                NormalizeDetailValue(destination.ShortDetail) ?? NormalizeDetailValue(destination.Detail),
                "Verify it from the Connections tab.");
        }

        private static string FormatFileCount(int count)
        {
            return count == 1 ? "1 file" : count.ToString(CultureInfo.CurrentCulture) + " files";
        }

        /// <summary>The upload queue in one line: what is uploading, what failed, what waits in the private folder.</summary>
        private static string BuildOutboxUploadSummaryText(int uploadCount, int queuedCount, int failedCount, int privateFiles)
        {
            if (uploadCount == 0 && privateFiles == 0)
            {
                return "No uploads are waiting.";
            }

            return JoinDisplayParts(", ",
                queuedCount > 0 ? queuedCount.ToString(CultureInfo.CurrentCulture) + " uploading" : null,
                failedCount > 0 ? failedCount.ToString(CultureInfo.CurrentCulture) + " failed (open Uploads to retry)" : null,
                uploadCount - queuedCount - failedCount > 0 ? (uploadCount - queuedCount - failedCount).ToString(CultureInfo.CurrentCulture) + " paused or waiting" : null,
                privateFiles > 0 ? FormatFileCount(privateFiles) + " waiting to upload" : null) + ".";
        }

        /// <summary>The sign-in line of the outbox: uploads need a signed-in session.</summary>
        private void RefreshOutboxSessionSummary()
        {
            bool signedIn = App.aMobileServiceUser != null;
            string who = TryGetSignedInName();
            OutboxSessionStatusKind = signedIn ? StatusKind.Ok : StatusKind.Err;
            OutboxSessionText = signedIn
                ? (who == null ? "Signed in" : "Signed in as " + who) + "; uploads run."
                : "Not signed in: uploads wait until someone signs in.";
            OnPropertyChanged(nameof(OutboxSessionStatusLabel));
        }

        /// <summary>Who is deciding (the signed-in user), for the decision record.</summary>
        private static string TryGetCurrentOperatorName()
        {
            return TryGetSignedInName() ?? "unknown operator";
        }

        /// <summary>The signed-in user's name claim, or null when nobody is signed in.</summary>
        private static string TryGetSignedInName()
        {
            try
            {
                return App.aAuth0User?.Profile?["name"] == null ? null : NormalizeDetailValue(App.aAuth0User.Profile["name"].ToString());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>A held study as the patient review list shows it.</summary>
        private static PatientReviewQueueRow BuildPatientReviewRow(LocalDicomPatientReconciliationRecord record)
        {
            string study = NormalizeDetailValue(record?.StudyInstanceUid);
            if (study == null)
            {
                return null;
            }

            string name = FormatPersonName(record.DevicePatientName);
            string deviceId = NormalizeDetailValue(record.DevicePatientId);
            string born = BornWords(record.DevicePatientBirthDate);
            string candidate = NormalizeDetailValue(record.MatchedUnifiedPatientId);
            return new PatientReviewQueueRow
            {
                StudyInstanceUid = study,
                SourceKind = NormalizeDetailValue(record.SourceKind),
                PatientName = name,
                DevicePatientId = deviceId,
                DevicePatientKey = deviceId != null
                    ? "id:" + deviceId.ToUpperInvariant()
                    : name != null ? "name:" + name.ToUpperInvariant() + "|" + (record.DevicePatientBirthDate ?? string.Empty) : null,
                DeviceBirthDate = NormalizeDetailValue(record.DevicePatientBirthDate),
                DeviceLine = JoinDisplayParts(", ", name ?? "unnamed patient", deviceId == null ? null : "ID " + deviceId, born),
                DeviceDetailLine = JoinDisplayParts(", ",
                    "device patient " + (name ?? "(no name)"),
                    deviceId == null ? "no patient ID" : "ID " + deviceId,
                    NormalizeDetailValue(record.DevicePatientSex) == null ? null : "sex " + record.DevicePatientSex.Trim(),
                    SourceWords(record.SourceKind)),
                ReasonLine = BuildPatientReviewReason(record),
                CandidatePatientId = candidate,
                CandidateLine = candidate == null ? null : "Possible match: patient " + candidate,
                HasCandidate = candidate != null,
                StudyCount = 1,
                CreatedUtc = record.CreatedUtc,
            };
        }

        private static string BuildPatientReviewReason(LocalDicomPatientReconciliationRecord record)
        {
            string evidence = record?.EvidenceJson ?? string.Empty;
            if (evidence.IndexOf("\"emrConflict\":true", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "The device's patient ID differs from the chart's - check which patient this is.";
            }

            if (evidence.IndexOf("\"dobMissing\":true", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "The device sent no birth date - the match cannot be confirmed automatically.";
            }

            string tier = NormalizeDetailValue(record?.MatchTier);
            return tier == null
                ? "No chart matched this patient - choose a match or create a new patient."
                : "The match (" + tier + ") needs a person to confirm it.";
        }

        /// <summary>A DICOM person name (Last^First^Middle) as "Last, First Middle".</summary>
        private static string FormatPersonName(string dicomName)
        {
            string name = NormalizeDetailValue(dicomName);
            if (name == null)
            {
                return null;
            }

            string[] parts = name.Split('=')[0].Split('^').Select(part => part.Trim()).ToArray();
            string given = JoinDisplayParts(" ", parts.Skip(1).Take(2).ToArray());
            return given == null ? parts[0] : (parts[0].Length == 0 ? given : parts[0] + ", " + given);
        }

        /// <summary>A DICOM birth date (YYYYMMDD) as "born" and the local short date; the text as given when it is not a date.</summary>
        private static string BornWords(string dicomDate)
        {
            string text = NormalizeDetailValue(dicomDate);
            if (text == null)
            {
                return null;
            }

            return DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime born)
                ? "born " + born.ToString("d", CultureInfo.CurrentCulture)
                : "born " + text;
        }

        /// <summary>Where a held study came from, in the words the queue shows ("DICOM", "Optos folder"...).</summary>
        private static string SourceWords(string sourceKind)
        {
            string kind = NormalizeDetailValue(sourceKind);
            if (kind == null)
            {
                return string.Empty;
            }

            switch (kind.ToLowerInvariant())
            {
                case "dicom":
                case "dicom-receive":
                case "cstore":
                    return "DICOM";
                case "optos":
                case "optos-local":
                    return "Optos folder";
                case "heyex":
                    return "HEYEX folder";
                case "imagenet5":
                    return "IMAGEnet";
                default:
                    return kind;
            }
        }

        /// <summary>An ISO 8601 time as UTC ticks (0 when it cannot be read).</summary>
        private static long ParseUtcTicks(string isoTime)
        {
            return DateTimeOffset.TryParse(NormalizeDetailValue(isoTime), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset value)
                ? value.UtcTicks
                : 0;
        }
    }
}
