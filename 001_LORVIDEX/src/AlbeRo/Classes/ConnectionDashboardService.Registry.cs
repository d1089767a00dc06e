using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;

namespace AlbeRo.Services
{
    /// <summary>
    /// How the dashboard service saves what the wizard and the detail pane send: remote AEs and their set-up profiles,
    /// verification outcomes, and the lines a refused action is told in.
    /// </summary>
    public sealed partial class ConnectionDashboardService
    {
        private static ConnectionDashboardConnectionActionResult BuildConnectionCreateFailure(string detail, string sourceAETitle)
        {
            return new ConnectionDashboardConnectionActionResult
            {
                Succeeded = false,
                Status = "Connection not saved",
                Detail = detail,
                SourceAETitle = sourceAETitle,
            };
        }

        private static ConnectionDashboardPullRuleActionResult BuildPullRuleFailure(string detail, string sourceAETitle)
        {
            return new ConnectionDashboardPullRuleActionResult
            {
                Succeeded = false,
                Status = "Pull rule not applied",
                Detail = detail,
                SourceAETitle = sourceAETitle,
            };
        }

        private static ConnectionDashboardRecentPollRuleActionResult BuildRecentPollRuleFailure(string detail, string sourceAETitle)
        {
            return new ConnectionDashboardRecentPollRuleActionResult
            {
                Succeeded = false,
                Status = "Recent poll rule not applied",
                Detail = detail,
                SourceAETitle = sourceAETitle,
            };
        }

        /// <summary>
        /// The remote AE the draft describes: the values typed, the saved entity's other settings kept, the role's
        /// default direction and services when none are given, and a verification result only when it was for this endpoint.
        /// </summary>
        private static DicomRemoteApplicationEntity BuildRemoteApplicationEntityFromDraft(
            string roleKind,
            string friendlyName,
            string aeTitle,
            string host,
            int port,
            string direction,
            string notes,
            string profileId,
            DicomRemoteApplicationEntity existing,
            string lastVerificationStatus,
            string lastVerificationDetail,
            string lastVerificationAt,
            string observedCapabilitiesAt,
            bool isEnabled,
            bool useTls,
            bool requireAeAllowlist,
            bool isMarkedOffline,
            List<string> allowedServices,
            List<string> preferredQueryModels,
            List<string> observedServices,
            List<string> observedQueryModels,
            List<string> allowedCapabilities,
            List<string> observedCapabilities)
        {
            string role = roleKind == "modality" || roleKind == "peer" ? roleKind : "pacs";
            if (allowedServices.Count == 0)
            {
                allowedServices.Add("verification");
                if (role != "modality")
                {
                    allowedServices.Add("remote-query");
                    allowedServices.Add("remote-retrieve");
                }
            }

            bool endpointChanged = existing == null
                || !string.Equals(Normalize(existing.Host), host, StringComparison.OrdinalIgnoreCase)
                || existing.Port != port
                || !string.Equals(Normalize(existing.AETitle), aeTitle, StringComparison.OrdinalIgnoreCase);

            return new DicomRemoteApplicationEntity
            {
                ProfileId = profileId ?? existing?.ProfileId,
                FriendlyName = friendlyName,
                AETitle = aeTitle,
                Host = host,
                Port = port,
                Direction = NormalizeDirection(direction) ?? NormalizeDirection(existing?.Direction) ?? DirectionForRole(role),
                SourceRole = role,
                TrustLevel = existing?.TrustLevel,
                IsEnabled = isEnabled,
                IsMarkedOffline = isEnabled && isMarkedOffline,
                UseTls = useTls,
                RequireAeAllowlist = requireAeAllowlist,
                AllowedServices = allowedServices,
                PreferredQueryModels = preferredQueryModels.Count > 0 ? preferredQueryModels : existing?.PreferredQueryModels ?? new List<string>(),
                AllowedCapabilities = allowedCapabilities,
                ObservedCapabilities = observedCapabilities.Count > 0 || endpointChanged ? observedCapabilities : existing?.ObservedCapabilities ?? new List<string>(),
                ObservedServices = observedServices.Count > 0 || endpointChanged ? observedServices : existing?.ObservedServices ?? new List<string>(),
                ObservedQueryModels = observedQueryModels.Count > 0 || endpointChanged ? observedQueryModels : existing?.ObservedQueryModels ?? new List<string>(),
                ObservedCapabilitiesAt = observedCapabilitiesAt ?? (endpointChanged ? null : existing?.ObservedCapabilitiesAt),
                RetrieveAcceptPolicy = existing?.RetrieveAcceptPolicy ?? "manual",
                StorageCommitmentDurabilityPolicy = existing?.StorageCommitmentDurabilityPolicy ?? (IsHfa3Profile(profileId) ? "unified-cloud" : null),
                LastVerificationStatus = NormalizeVerificationStatus(lastVerificationStatus) ?? (endpointChanged ? null : existing?.LastVerificationStatus),
                LastVerificationDetail = lastVerificationDetail ?? (endpointChanged ? null : existing?.LastVerificationDetail),
                LastVerificationAt = lastVerificationAt ?? (endpointChanged ? null : existing?.LastVerificationAt),
                SetupStatus = existing?.SetupStatus ?? "needs-validation",
                LastValidationStatus = existing?.LastValidationStatus,
                LastValidationDetail = existing?.LastValidationDetail,
                LastValidationAt = existing?.LastValidationAt,
                OnlineUrl = existing?.OnlineUrl,
                Notes = notes,
            };
        }

        /// <summary>
        /// A new remote AE for a device that asked this workstation for Storage Commitment: a sending modality, turned on,
        /// allowed the C-ECHO and the commitment callback (the N-EVENT-REPORT this workstation sends back to it).
        /// </summary>
        internal static DicomRemoteApplicationEntity BuildDeviceConfirmationSource(string aeTitle, string host, int port)
        {
            return new DicomRemoteApplicationEntity
            {
                FriendlyName = Normalize(aeTitle),
                AETitle = Normalize(aeTitle),
                Host = Normalize(host),
                Port = port,
                Direction = "inbound",
                SourceRole = "modality",
                IsEnabled = true,
                AllowedServices = new List<string> { "verification", "storage-commitment-callback" },
                PreferredQueryModels = new List<string>(),
                RetrieveAcceptPolicy = "manual",
                SetupStatus = "needs-validation",
                Notes = "Added from a Storage Commitment request of this device.",
            };
        }

        /// <summary>"inbound", "outbound" or "bidirectional" for the words the wizard and older rows use.</summary>
        private static string NormalizeDirection(string direction)
        {
            switch (Normalize(direction)?.ToLowerInvariant())
            {
                case "inbound":
                case "incoming":
                case "pull only":
                    return "inbound";
                case "outbound":
                case "outgoing":
                case "outbound only":
                    return "outbound";
                case "bidirectional":
                case "both":
                    return "bidirectional";
                default:
                    return null;
            }
        }

        /// <summary>A verification status as the registry keeps it: verified or failed (null when there is none).</summary>
        private static string NormalizeVerificationStatus(string status)
        {
            string text = Normalize(status)?.ToLowerInvariant();
            if (text == null)
            {
                return null;
            }

            if (text.Contains("fail") || text.Contains("block") || text.Contains("not"))
            {
                return ConfigService.SOURCE_VERIFICATION_STATUS_FAILED;
            }

            return text.Contains("pass") || text.Contains("verified") || text.Contains("succeed")
                ? ConfigService.SOURCE_VERIFICATION_STATUS_PASSED
                : text;
        }

        /// <summary>Makes sure the set-up profile a connection names exists (made from its template when missing).</summary>
        private static void UpsertProfileFromConnectionSetup(DicomRemoteApplicationEntity entity)
        {
            string profileId = Normalize(entity?.ProfileId);
            if (profileId == null)
            {
                return;
            }

            IReadOnlyList<DicomAutomationProfile> profiles = ConfigService.GetRegisteredDicomAutomationProfiles();
            if (profiles.Any(profile => string.Equals(Normalize(profile?.ProfileId), profileId, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            string template = IsHfa3Profile(profileId) ? "zenlelio-hfa3-forum-replacement" : profileId;
            ConfigService.UpsertRegisteredDicomAutomationProfile(new DicomAutomationProfile
            {
                ProfileId = profileId,
                TemplateId = template,
                DisplayName = Coalesce(entity.FriendlyName, entity.AETitle) + " " + ConnectionDashboardMwlPresetProfileTemplate.DisplayNameFor(template),
                IsEnabled = true,
                SetupStatus = "needs-validation",
                LastValidationStatus = "needs-validation",
                LastValidationDetail = "Created from the connection set-up. Verify the connection before relying on it.",
                LastValidationAt = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture),
                Notes = "Connections generated.",
            });
        }

        /// <summary>True when at least one of the filters is a value without wildcards (a pull rule must be bounded).</summary>
        private static bool HasStablePullRuleFilter(string studyInstanceUid, string patientId, string accessionNumber)
        {
            return new[] { studyInstanceUid, patientId, accessionNumber }
                .Select(Normalize)
                .Any(value => value != null && value.IndexOfAny(new[] { '*', '?' }) < 0);
        }

        /// <summary>The profile id of the remote PACS pull set-up of an AE: "generic-remote-pacs-pull-" and the AE title as a token.</summary>
        private static string BuildGenericRemotePacsPullProfileId(string aeTitle)
        {
            string title = (Normalize(aeTitle) ?? "remote").ToLowerInvariant();
            var token = new StringBuilder();
            foreach (char character in title)
            {
                token.Append(char.IsLetterOrDigit(character) ? character : '-');
            }

            return "generic-remote-pacs-pull-" + token.ToString().Trim('-');
        }

        /// <summary>Adds the token to the list unless it is there already (case ignored).</summary>
        private static void EnsureRemoteSourceToken(List<string> tokens, string token)
        {
            if (tokens != null && !Contains(tokens, token))
            {
                tokens.Add(token);
            }
        }

        /// <summary>Keeps a verification outcome on the saved remote AE (and the key observation when there is one).</summary>
        private static Task ApplyVerificationResultAsync(string aeTitle, string status, string detail, string observedAt, string minimalReturnKeyObservation = null)
        {
            DicomRemoteApplicationEntity entity = ConfigService.GetRegisteredDicomRemoteApplicationEntity(aeTitle);
            if (entity != null)
            {
                entity.LastVerificationStatus = NormalizeVerificationStatus(status);
                entity.LastVerificationDetail = JoinDisplayParts(" | ", Normalize(detail), Normalize(minimalReturnKeyObservation));
                entity.LastVerificationAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                entity.ObservedCapabilitiesAt = Normalize(observedAt) ?? entity.ObservedCapabilitiesAt;
                ConfigService.UpsertRegisteredDicomRemoteApplicationEntity(entity, entity.AETitle);
            }

            return Task.CompletedTask;
        }

        /// <summary>Keeps what the verification observed of the remote AE (services, query models, capabilities).</summary>
        private static Task UpsertObservedCapabilityOnlyVerificationMetadataAsync(DicomRemoteApplicationEntity entity, DicomVerificationResult result)
        {
            if (entity == null || result == null || !result.Attempted)
            {
                return Task.CompletedTask;
            }

            DicomRemoteApplicationEntity saved = ConfigService.GetRegisteredDicomRemoteApplicationEntity(entity.AETitle) ?? entity;
            saved.ObservedServices = NormalizeTokens(result.ObservedServices);
            saved.ObservedQueryModels = NormalizeTokens(result.ObservedQueryModels);
            saved.ObservedCapabilities = NormalizeTokens(result.ObservedCapabilities);
            saved.ObservedCapabilitiesAt = result.ObservedCapabilitiesAt;
            ConfigService.UpsertRegisteredDicomRemoteApplicationEntity(saved, saved.AETitle);
            return Task.CompletedTask;
        }

        private static ConnectionDashboardRemoteWorklistQueryOperation NormalizeQueryOperation(ConnectionDashboardRemoteWorklistQueryOperation? operation)
        {
            return operation ?? ConnectionDashboardRemoteWorklistQueryOperation.Cfind;
        }

        /// <summary>A typed count above zero, else 0 (no limit of its own).</summary>
        private static int ParseOptionalPositiveInt(string text)
        {
            return int.TryParse(Normalize(text), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value > 0 ? value : 0;
        }

        /// <summary>
        /// Applies a set-up template to the worklist: a custom preset named after the template (copied from the active
        /// preset, with its calling-AE filters) is made when missing, and made the active one.
        /// </summary>
        public Task<ConnectionDashboardProfileActionResult> ApplyMwlPresetProfileAsync(string templateId)
        {
            string template = Normalize(templateId);
            if (template == null)
            {
                return Task.FromResult(new ConnectionDashboardProfileActionResult { Detail = "Choose a worklist profile first." });
            }

            string displayName = ConnectionDashboardMwlPresetProfileTemplate.DisplayNameFor(template);
            string presetId = BuildCustomMwlPresetId(displayName, template);
            IReadOnlyList<DicomMwlPreset> presets = ConfigService.GetRegisteredDicomMwlPresets();
            if (!presets.Any(preset => string.Equals(Normalize(preset?.PresetId), presetId, StringComparison.OrdinalIgnoreCase)))
            {
                string sourceId = ConfigService.GetActiveDicomMwlPresetId();
                DicomMwlPreset source = presets.FirstOrDefault(preset => string.Equals(Normalize(preset?.PresetId), sourceId, StringComparison.OrdinalIgnoreCase));
                bool saved = ConfigService.UpsertCustomDicomMwlPreset(new DicomMwlPreset
                {
                    PresetId = presetId,
                    DisplayName = displayName,
                    IsEnabled = true,
                    SourceKind = source?.SourceKind,
                    MaxEntries = source?.MaxEntries ?? 0,
                    Notes = "Made from the " + displayName + " profile.",
                }, sourceId);
                if (!saved)
                {
                    return Task.FromResult(new ConnectionDashboardProfileActionResult { Detail = "The " + displayName + " worklist preset could not be made." });
                }
            }

            bool active = ConfigService.TrySetActiveDicomMwlPreset(presetId);
            return Task.FromResult(new ConnectionDashboardProfileActionResult
            {
                Detail = active
                    ? "The worklist now uses the " + displayName + " preset. Refresh the worklist to serve it."
                    : "The " + displayName + " preset is saved but could not be made active (it may be turned off).",
            });
        }
    }

    /// <summary>How one HFA3 study (or one source's studies) is witnessed: received here, or sent from here.</summary>
    internal enum ModalityWitnessClass
    {
        Inbound,
        Outbound
    }

    /// <summary>The retained instances of one source AE, as the migration run summary reads them.</summary>
    internal sealed class StudyRetainedIndexEntry
    {
        public string SourceAeTitle { get; set; }
        public IReadOnlyList<LocalDicomIndexRecord> Records { get; set; } = Array.Empty<LocalDicomIndexRecord>();
        public int StudyCount { get; set; }
        public int InstanceCount { get; set; }
        public string CacheFolderPath { get; set; }
    }
}
