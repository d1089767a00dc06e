/*
 * Handles the write-side actions of the Connections dashboard for DICOM remote sources and
 * worklist presets. These actions save and verify remote AE connections, generate bounded pull and
 * recent-source polling rules, and run C-ECHO, C-FIND or wrapped-MWL probes. They also maintain
 * MWL presets and calling-AE rules. Each public method normalizes its draft, finds the saved
 * remote entity by case-insensitive AE title, and returns a failure result for blank, unknown or
 * ineligible input. Valid changes are persisted through ConfigService upserts. The registry and
 * preset actions run synchronously and wrap their result in Task.FromResult, while the
 * verification, query and HFA3 summary paths await network or file work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace AlbeRo.Services
{
    public sealed partial class ConnectionDashboardService : IConnectionDashboardService
    {
        private const int MaxTrafficLogTailBytes = 262144;
        private const int Hfa3RetainedIndexPerSopClassLimit = 2000;
        private const int RecentTrafficEventLimit = 24;
        private const int QueueTrafficEventLimit = 200;
        private const int RetainedCacheLimit = 4000;
        /// <summary>
        /// Created once during type initialization, and every caller reaches this same object
        /// through Instance.
        /// </summary>
        private static readonly ConnectionDashboardService mInstance = new();
        private static long sTrafficLoads;

        public static ConnectionDashboardService Instance => mInstance;

        /// <summary>
        /// Finds the retained-index entry for the row's source AE and hands it to the HFA3
        /// migration summary service as an inbound witness. The summary is requested even when no
        /// entry is found, in which case the service receives null.
        /// </summary>
        public async Task<ConnectionDashboardHfa3MigrationRunSummaryResult> WriteHfa3MigrationRunSummaryAsync(ConnectionDashboardRow row)
        {
            // A null row becomes an empty row, so the code below can read SourceAETitle without a
            // null check; the blank title then skips the index lookup.
            row = row ?? new ConnectionDashboardRow();

            string sSourceAETitle = Normalize(row.SourceAETitle);
            StudyRetainedIndexEntry sRetainedEntry = null;

            // The retained index is loaded only when there is a source AE title to match.
            // Otherwise sRetainedEntry stays null and no report directories are read.
            if (!string.IsNullOrWhiteSpace(sSourceAETitle))
            {
                var sReportDirs = (await ConfigService.GetLocalModeExternalArg()).GetReportDirs();

                // A failed or empty load falls back to an empty index file, so
                // BuildHfa3RetainedIndexEntries always gets a non-null index to work on.
                var sRetainedIndex = (await LoadRetainedIndexAsync(sReportDirs.RetainedRoot)) ?? new ConnectionDashboardRetainedIndexFile();
                // Entries are built from the retained index together with the application cache
                // folder path, and the first entry whose SourceAeTitle matches case-insensitively
                // is taken. For example, a row titled "hfa3_a" matches an entry stored as
                // "HFA3_A"; with no match the entry is left null.
                sRetainedEntry = BuildHfa3RetainedIndexEntries(
                    sRetainedIndex,
                    ConfigService.ApplicationMainFolderPath + @"\" + ConfigService.CacheFolderName)
                    .Find(entry => string.Equals(entry.SourceAeTitle, sSourceAETitle, StringComparison.OrdinalIgnoreCase));
            }

            var sService = new HFA3MigrationRunSummaryService();

            // Only SummaryResult is returned from the service's result object; anything else it
            // carries is discarded here.
            return (await sService.EnsureSummaryAsync(sRetainedEntry, ModalityWitnessClass.Inbound)).SummaryResult;
        }

        /// <summary>
        /// Creates a fresh readiness summary service on each call and returns its result unchanged;
        /// nothing is cached on this class.
        /// </summary>
        public async Task<ConnectionDashboardSetupReadinessSummaryResult> WriteWorklistSetupReadinessSummaryAsync()
        {
            var sService = new ConnectionDashboardSetupReadinessSummaryService();

            return await sService.EnsureSummaryAsync();
        }

        /// <summary>
        /// Checks the saved remote AE against four gates in order: a non-blank title, an entry in
        /// the registry, and an outbound-capable direction. The study-root C-FIND is run only after
        /// all three pass. Only the direction failure and a real attempt write a verification
        /// status back to the registry. A blank title or an unregistered AE returns Attempted =
        /// false and changes nothing.
        /// </summary>
        public async Task<ConnectionDashboardVerifyResult> VerifyRemoteSourceAsync(string sourceAETitle)
        {
            var sNormalizedSourceAETitle = Normalize(sourceAETitle);
            if (string.IsNullOrWhiteSpace(sNormalizedSourceAETitle))
            {
                return new ConnectionDashboardVerifyResult
                {
                    Attempted = false,
                    Succeeded = false,
                    SourceAETitle = sNormalizedSourceAETitle,
                    Status = "Source unavailable",
                    Detail = "No saved remote source is selected."
                };
            }

            // A null registry is treated as empty, so the lookup below simply finds nothing
            // instead of throwing.
            var sRegisteredEntities = ConfigService.GetRegisteredDicomRemoteApplicationEntities() ?? Array.Empty<DicomRemoteApplicationEntity>();
            var sEntity = sRegisteredEntities.FirstOrDefault(source =>
                string.Equals(Normalize(source.AETitle), sNormalizedSourceAETitle, StringComparison.OrdinalIgnoreCase));

            if (sEntity == null)
            {
                return new ConnectionDashboardVerifyResult
                {
                    Attempted = false,
                    Succeeded = false,
                    SourceAETitle = sNormalizedSourceAETitle,
                    Status = "Source unavailable",
                    Detail = "The selected row is not saved in the remote source registry."
                };
            }

            // Verification starts an association from this side, so the direction must be
            // "outbound" or "bidirectional", compared case-insensitively after normalizing. Any
            // other value, including blank, is recorded as a failed verification. For example,
            // "Inbound" is stored as failed before any network call is made.
            if (!string.Equals(Normalize(sEntity.Direction), "outbound", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(Normalize(sEntity.Direction), "bidirectional", StringComparison.OrdinalIgnoreCase))
            {
                // No observed-capabilities timestamp is passed because nothing was contacted. The
                // failure is still written so the dashboard shows why the source cannot be tested.
                await ApplyVerificationResultAsync(
                    sNormalizedSourceAETitle,
                    ConfigService.SOURCE_VERIFICATION_STATUS_FAILED,
                    "Remote AE direction must allow outbound so LORVIDEX can initiate verification.",
                    null);

                return new ConnectionDashboardVerifyResult
                {
                    Attempted = true,
                    Succeeded = false,
                    SourceAETitle = sNormalizedSourceAETitle,
                    Status = "Verification blocked",
                    Detail = "Set the connection to Outbound only or Bidirectional before testing this remote AE. Pull Only / inbound cannot be verified with an LORVIDEX C-ECHO.",
                    FollowUp = "Open the connection setup, set Direction to Outbound only or Bidirectional, save, then click Test connection."
                };
            }

            // The local AE title used as the calling AE comes from the local-mode configuration.
            // It is read fresh on each verification.
            var sLocalModeService = new LocalModeService();
            var sVerificationService = new DicomVerificationService();
            var sLocalAETitle = sLocalModeService.GetLocalAETitle();

            // Runs a study-root C-FIND with the "MINIMAL" select against the saved entity. The
            // C-FIND is used as the connectivity test, and its result carries the detail, the
            // observed capabilities and the return-key observation used below.
            var sResult = await sVerificationService.VerifyStudyRootFindAsync(
                sEntity,
                sLocalAETitle,
                select: "MINIMAL");

            // Capability metadata is upserted before the pass or fail status is applied. Both
            // calls write the same registry entry, and this order decides which write lands last.
            await UpsertObservedCapabilityOnlyVerificationMetadataAsync(sEntity, sResult);

            var sStatus = sResult.Succeeded
                ? ConfigService.SOURCE_VERIFICATION_STATUS_PASSED
                : ConfigService.SOURCE_VERIFICATION_STATUS_FAILED;

            // The verification status, the detail text, the capability timestamp and the minimal
            // return-key observation are stored together for this AE title. This happens whether
            // the C-FIND passed or failed.
            await ApplyVerificationResultAsync(
                sNormalizedSourceAETitle,
                sStatus,
                sResult.Detail,
                sResult.ObservedCapabilitiesAt,
                sResult.MinimalReturnKeyObservation);

            // FollowUp is the first additional observation from the verifier, or null when it
            // reported none.
            return new ConnectionDashboardVerifyResult
            {
                Attempted = true,
                Succeeded = sResult.Succeeded,
                SourceAETitle = sNormalizedSourceAETitle,
                Status = sResult.Succeeded ? "Verification passed" : "Verification failed",
                Detail = sResult.Detail,
                FollowUp = sResult.AdditionalObservations.FirstOrDefault()
            };
        }

        /// <summary>
        /// Saves the draft through CreateConnectionAsync first and then verifies the saved registry
        /// entry. A draft that fails validation is never tested over the network.
        /// </summary>
        public async Task<ConnectionDashboardVerifyResult> VerifyConnectionDraftAsync(ConnectionDashboardConnectionDraft draft)
        {
            var sNormalizedSourceAETitle = Normalize(draft?.AETitle);
            // Creation runs before verification because VerifyRemoteSourceAsync only tests AEs
            // that are already in the registry. An unsaved draft would come back as "Source
            // unavailable".
            var sResult = await CreateConnectionAsync(draft);
            // A null result or a failed save is reported as Attempted = false. The failure detail
            // is passed through when one exists.
            if (sResult == null || !sResult.Succeeded)
            {
                return new ConnectionDashboardVerifyResult
                {
                    Attempted = false,
                    Succeeded = false,
                    SourceAETitle = sNormalizedSourceAETitle,
                    Status = "Verification blocked",
                    Detail = sResult?.Detail ?? "Connection creation did not complete."
                };
            }

            // Verification uses the AE title returned by the save, which is the normalized title
            // just stored in the registry.
            return await VerifyRemoteSourceAsync(sResult.SourceAETitle);
        }

        /// <summary>
        /// Validates a connection draft and creates or updates a registry entry. It also upserts
        /// the matching profile. The work is synchronous; a failure is returned as a result rather
        /// than thrown, and nothing is persisted until every check has passed.
        /// </summary>
        public Task<ConnectionDashboardConnectionActionResult> CreateConnectionAsync(ConnectionDashboardConnectionDraft draft)
        {
            // A missing role kind defaults to "pacs" when Normalize yields null for it.
            var sNormalizedRoleKind = Normalize(draft?.RoleKind) ?? "pacs";
            var sNormalizedPreviousAETitle = Normalize(draft?.PreviousAETitle);
            var sNormalizedFriendlyName = Normalize(draft?.FriendlyName);
            var sNormalizedAETitle = Normalize(draft?.AETitle);
            var sNormalizedHost = Normalize(draft?.Host);
            // A null draft or a port of zero or less falls back to 104. A negative port therefore
            // becomes 104 rather than failing, while 70000 stays as given and is rejected by the
            // range check below.
            var sNormalizedPort = draft?.Port > 0 ? draft.Port : 104;

            // The checks run in a fixed order: AE title, then friendly name fallback, then host,
            // then port. Only the first failing check is reported.
            if (string.IsNullOrWhiteSpace(sNormalizedAETitle))
            {
                return Task.FromResult(BuildConnectionCreateFailure("AE title is required.", sNormalizedAETitle));
            }

            // A blank friendly name falls back to the AE title, so the registry never stores a
            // connection without a display name.
            if (string.IsNullOrWhiteSpace(sNormalizedFriendlyName))
            {
                sNormalizedFriendlyName = sNormalizedAETitle;
            }

            if (string.IsNullOrWhiteSpace(sNormalizedHost))
            {
                return Task.FromResult(BuildConnectionCreateFailure("Host is required.", sNormalizedAETitle));
            }

            // Only values above 65535 can reach this failure, because values of zero or less were
            // already replaced by 104.
            if (sNormalizedPort < 1 || sNormalizedPort > 65535)
            {
                return Task.FromResult(BuildConnectionCreateFailure("Port must be between 1 and 65535.", sNormalizedAETitle));
            }

            var sRegisteredEntities = ConfigService.GetRegisteredDicomRemoteApplicationEntities() ?? Array.Empty<DicomRemoteApplicationEntity>();
            // A collision is another saved entry with the same AE title, compared
            // case-insensitively, whose title is not the one being edited. Renaming CT1 to CT2
            // while CT2 exists fails. Re-saving CT1 with PreviousAETitle CT1 passes because the
            // match is the entry being edited.
            var sCollisionExists = sRegisteredEntities.Any(source =>
                string.Equals(Normalize(source?.AETitle), sNormalizedAETitle, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(Normalize(source?.AETitle), sNormalizedPreviousAETitle, StringComparison.OrdinalIgnoreCase));
            if (sCollisionExists)
            {
                return Task.FromResult(BuildConnectionCreateFailure($"A connection with AE title {sNormalizedAETitle} already exists.", sNormalizedAETitle));
            }

            // When editing, the previously saved entity is found by its old title and handed to
            // the builder along with the draft values. A new connection passes null here.
            var sExistingEntity = string.IsNullOrWhiteSpace(sNormalizedPreviousAETitle)
                ? null
                : sRegisteredEntities.FirstOrDefault(source =>
                    string.Equals(Normalize(source?.AETitle), sNormalizedPreviousAETitle, StringComparison.OrdinalIgnoreCase));

            // Each flag defaults when the draft omits it: enabled true, TLS false, AE allowlist
            // false, marked offline false. Token lists pass through NormalizeTokens before they
            // are stored.
            var sEntity = BuildRemoteApplicationEntityFromDraft(
                sNormalizedRoleKind,
                sNormalizedFriendlyName,
                sNormalizedAETitle,
                sNormalizedHost,
                sNormalizedPort,
                Normalize(draft?.Direction),
                Normalize(draft?.Notes),
                Normalize(draft?.ProfileId),
                sExistingEntity,
                Normalize(draft?.LastVerificationStatus),
                Normalize(draft?.LastVerificationDetail),
                Normalize(draft?.LastVerificationAt),
                Normalize(draft?.ObservedCapabilitiesAt),
                draft?.IsEnabled ?? true,
                draft?.UseTls ?? false,
                draft?.RequireAeAllowlist ?? false,
                draft?.IsMarkedOffline ?? false,
                NormalizeTokens(draft?.AllowedServices),
                NormalizeTokens(draft?.PreferredQueryModels),
                NormalizeTokens(draft?.ObservedServices),
                NormalizeTokens(draft?.ObservedQueryModels),
                NormalizeTokens(draft?.AllowedCapabilities),
                NormalizeTokens(draft?.ObservedCapabilities));

            // Passing the previous title lets the registry replace the old entry in place, so a
            // rename does not leave a duplicate under the old title.
            ConfigService.UpsertRegisteredDicomRemoteApplicationEntity(sEntity, sNormalizedPreviousAETitle);
            // The profile is upserted after the entity so it is built from the entity that was
            // just saved.
            UpsertProfileFromConnectionSetup(sEntity);

            // Create and update are told apart only by whether a previous title was supplied, not
            // by whether an existing entity was found.
            var sIsUpdate = !string.IsNullOrWhiteSpace(sNormalizedPreviousAETitle);
            return Task.FromResult(new ConnectionDashboardConnectionActionResult
            {
                Succeeded = true,
                Status = sIsUpdate ? "Connection updated" : "Connection created",
                Detail = $"{(sIsUpdate ? "Updated" : "Created")} {sNormalizedFriendlyName} at {BuildEndpoint(sNormalizedHost, sNormalizedPort)}.",
                SourceAETitle = sNormalizedAETitle
            });
        }

        /// <summary>
        /// Sets up one bounded Query/Retrieve pull rule for a saved PACS-type source. It adds the
        /// needed service tokens to the entity and marks it for validation, then upserts the
        /// generic pull profile. It then stores either a manual rule or a poll rule, and removes
        /// the other kind.
        /// </summary>
        public Task<ConnectionDashboardPullRuleActionResult> ApplyPullRuleAsync(ConnectionDashboardPullRuleDraft draft)
        {
            var sourceAETitle = Normalize(draft?.SourceAETitle);
            if (string.IsNullOrWhiteSpace(sourceAETitle))
            {
                return Task.FromResult(BuildPullRuleFailure("Connection not selected.", sourceAETitle));
            }

            var registeredEntities = ConfigService.GetRegisteredDicomRemoteApplicationEntities() ?? Array.Empty<DicomRemoteApplicationEntity>();
            var entity = registeredEntities.FirstOrDefault(candidate =>
                string.Equals(Normalize(candidate?.AETitle), sourceAETitle, StringComparison.OrdinalIgnoreCase));

            if (entity == null)
            {
                return Task.FromResult(BuildPullRuleFailure("The selected connection is not saved in the remote source registry.", sourceAETitle));
            }

            // Sources using an HFA3 profile or acting as a modality only push inbound, so pull
            // rules are refused for them.
            if (IsHfa3Profile(entity.ProfileId) || string.Equals(BuildRoleKind(entity), "modality", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(BuildPullRuleFailure("Inbound modality setups do not create remote pull rules.", sourceAETitle));
            }

            var patientId = Normalize(draft.PatientId);
            var accession = Normalize(draft.AccessionNumber);
            var studyInstanceUid = Normalize(draft.StudyInstanceUid);
            // A stable filter needs at least one of Study UID, Patient ID or Accession that is not
            // a wildcard. This stops a rule from querying the whole remote archive.
            if (!HasStablePullRuleFilter(studyInstanceUid, patientId, accession))
            {
                return Task.FromResult(BuildPullRuleFailure(
                    "A bounded pull rule requires a non-wildcard Patient ID, Accession, or Study UID.",
                    sourceAETitle));
            }

            // The query page size is capped at 25. For example, 40 becomes 25, 0 or negative
            // becomes 25, and 10 stays 10.
            var maxResults = draft.MaxQueryResults > 0
                ? Math.Min(draft.MaxQueryResults, 25)
                : 25;
            // Poll rules get an interval in minutes clamped to 1–1440, and a value of zero or less
            // means 60; for example, 2000 becomes 1440. Manual rules store 0.
            var pollInterval = draft.IsPollRule
                ? Math.Max(1, Math.Min(draft.PollIntervalMinutes <= 0 ? 60 : draft.PollIntervalMinutes, 1440))
                : 0;
            // The profile ID is derived from the AE title, so the same source always maps to the
            // same generated profile and rule IDs.
            var profileId = BuildGenericRemotePacsPullProfileId(entity.AETitle);
            // The "o" round-trip format writes an ISO 8601 timestamp with its offset. The same
            // value is stored on the entity, the profile and the rule.
            var timestamp = DateTimeOffset.Now.ToString("o");

            // Mutate the already-loaded collections in place and persist once — no
            // registry re-read between mutation and save.
            entity.AllowedServices = entity.AllowedServices ?? new List<string>();
            entity.PreferredQueryModels = entity.PreferredQueryModels ?? new List<string>();
            // Query, retrieve and study-root tokens are required by the pull rule.
            // EnsureRemoteSourceToken is called for each so the entity allows all three.
            EnsureRemoteSourceToken(entity.AllowedServices, "remote-query");
            EnsureRemoteSourceToken(entity.AllowedServices, "remote-retrieve");
            EnsureRemoteSourceToken(entity.PreferredQueryModels, "study-root");

            // The profile is reassigned only when it is blank or is already a generated
            // generic-remote-pacs-pull ID. A profile the user chose by hand is kept.
            if (string.IsNullOrWhiteSpace(entity.ProfileId) || Normalize(entity.ProfileId).StartsWith("generic-remote-pacs-pull-", StringComparison.OrdinalIgnoreCase))
            {
                entity.ProfileId = profileId;
            }

            // Role and trust level are filled in only when blank, so values already set on the
            // entity are kept.
            entity.SourceRole = string.IsNullOrWhiteSpace(entity.SourceRole) ? "pacs" : entity.SourceRole;
            entity.TrustLevel = string.IsNullOrWhiteSpace(entity.TrustLevel) ? "known-pacs" : entity.TrustLevel;
            // Setup and validation status always go back to needs-validation. Adding a rule
            // changes what the source is used for, so earlier validation no longer covers it.
            entity.SetupStatus = "needs-validation";
            entity.LastValidationStatus = "needs-validation";
            entity.LastValidationDetail = "Bounded remote Query/Retrieve pull rule configured from Connections; run the rule once before treating the source as validated.";
            entity.LastValidationAt = timestamp;

            // The entity is keyed by its own AE title, so this replaces the existing registry
            // entry rather than adding a new one.
            ConfigService.UpsertRegisteredDicomRemoteApplicationEntity(entity, entity.AETitle);

            // The display name comes from the draft, then the entity's friendly name, then the AE
            // title. The first non-null value is used.
            var sourceDisplayName = Normalize(draft.SourceDisplayName) ?? Normalize(entity.FriendlyName) ?? entity.AETitle;
            ConfigService.UpsertRegisteredDicomAutomationProfile(new DicomAutomationProfile
            {
                ProfileId = profileId,
                TemplateId = "generic-remote-pacs-pull",
                DisplayName = sourceDisplayName + " Remote PACS Pull",
                IsEnabled = true,
                SetupStatus = "needs-validation",
                LastValidationStatus = "needs-validation",
                LastValidationDetail = "Created from Connections. Verify the remote AE, then run the bounded pull rule.",
                LastValidationAt = timestamp,
                Notes = "Connections generated Remote PACS Pull setup."
            }, profileId);

            // The trigger kind and rule ID suffix both come from IsPollRule. For profile P, a poll
            // rule is "P-poll-pull" and a manual rule is "P-manual-pull".
            var triggerKind = draft.IsPollRule ? "poll-interval" : "manual";
            var ruleIdSuffix = draft.IsPollRule ? "-poll-pull" : "-manual-pull";
            var otherRuleIdSuffix = draft.IsPollRule ? "-manual-pull" : "-poll-pull";
            var ruleId = profileId + ruleIdSuffix;

            // The other variant is removed first, so at most one of the manual and poll pull rules
            // exists for this profile at a time.
            ConfigService.RemoveRegisteredDicomAutomationRule(profileId + otherRuleIdSuffix);

            // Each run is limited to one study and one instance whatever the query page size.
            // Studies already held are skipped under the skip-existing conflict policy.
            ConfigService.UpsertRegisteredDicomAutomationRule(new DicomAutomationRule
            {
                RuleId = ruleId,
                FriendlyName = sourceDisplayName + (draft.IsPollRule ? " poll remote pull" : " manual remote pull"),
                IsEnabled = true,
                ProfileId = profileId,
                SourceKind = "remote-query-retrieve",
                SourceRole = "pacs",
                SourceReference = entity.AETitle,
                TriggerKind = triggerKind,
                ActionKind = "remote-query-retrieve",
                TargetKind = "retained-repository",
                AcceptancePolicy = "use-source-policy",
                ConflictPolicy = "skip-existing",
                PollIntervalMinutes = pollInterval,
                PatientId = patientId,
                AccessionNumber = accession,
                StudyInstanceUid = studyInstanceUid,
                StudyDate = Normalize(draft.StudyDate),
                Modality = Normalize(draft.Modality),
                MaxQueryResults = maxResults,
                MaxRetrieveStudiesPerRun = 1,
                MaxRetrieveInstancesPerRun = 1,
                SetupStatus = "needs-validation",
                LastValidationStatus = "needs-validation",
                LastValidationDetail = "Draft pull rule created with a stable filter and one-study, one-instance safety caps.",
                LastValidationAt = timestamp,
                Notes = "Connections generated; retrieves are capped and retain first."
            }, ruleId);

            // Numbers are formatted with the invariant culture, so the detail text reads the same
            // whatever the machine's regional settings.
            var modeDescription = draft.IsPollRule ? $"poll every {pollInterval.ToString(CultureInfo.InvariantCulture)} minute(s)" : "manual";
            return Task.FromResult(new ConnectionDashboardPullRuleActionResult
            {
                Succeeded = true,
                Status = "Pull rule applied",
                Detail = $"Applied {modeDescription} bounded pull rule for {entity.AETitle} with max query {maxResults.ToString(CultureInfo.InvariantCulture)}, one study, and one instance per run.",
                SourceAETitle = entity.AETitle,
                RuleId = ruleId
            });
        }

        /// <summary>
        /// Sends one worklist-related operation to a saved remote source: a wrapped-MWL probe, a
        /// publish, a confirm-without-publish, a worklist C-FIND, or otherwise a C-ECHO. Each
        /// branch fills the same result object and returns from inside itself.
        /// </summary>
        public async Task<ConnectionDashboardRemoteWorklistQueryResult> QueryRemoteWorklistAsync(ConnectionDashboardRemoteWorklistQueryDraft draft)
        {
            // The result starts out as a C-ECHO with the normalized title, so the early exits
            // below report that operation before the draft's requested operation is read.
            ConnectionDashboardRemoteWorklistQueryResult result = new()
            {
                SourceAETitle = Normalize(draft?.SourceAETitle),
                Operation = ConnectionDashboardRemoteWorklistQueryOperation.Cecho
            };

            var sourceAETitle = result.SourceAETitle;
            // Without an owner the method returns at once. The result keeps its default Succeeded
            // value and no network call is made.
            if (string.IsNullOrWhiteSpace(sourceAETitle))
            {
                result.Status = "Owner optional";
                result.Detail = "Select an owner before a wrapped-MWL probe or publish. A peer C-ECHO can still verify the remote AE.";
                return result;
            }

            // The registry is read fresh here, so a connection deleted since the dashboard last
            // loaded is reported as unavailable.
            var registeredEntities = ConfigService.GetRegisteredDicomRemoteApplicationEntities() ?? Array.Empty<DicomRemoteApplicationEntity>();
            var entity = registeredEntities.FirstOrDefault(candidate =>
                string.Equals(Normalize(candidate?.AETitle), sourceAETitle, StringComparison.OrdinalIgnoreCase));

            if (entity == null)
            {
                result.Status = "Task source unavailable";
                result.Detail = $"Connection {sourceAETitle} is not in the registry. Refresh the Clinical Workspace and retry.";
                return result;
            }

            // The requested operation is read only after the source is confirmed. Later returns
            // report this normalized operation instead of the C-ECHO default.
            var operation = NormalizeQueryOperation(draft?.Operation);
            result.Operation = operation;

            if (operation == ConnectionDashboardRemoteWorklistQueryOperation.WrappedMwlProbe)
            {
                // The three wrapped-MWL branches share the same setup: an adaptor entity built
                // from the registry fields, the current publish status, and a fresh local exchange
                // ID.
                var source = new ExternalStorageAdaptor.RemoteApplicationEntity(
                    entity.FriendlyName,
                    entity.AETitle,
                    entity.Host,
                    entity.Port,
                    entity.ProfileId,
                    entity.IsEnabled);
                var publishStatus = await ConfigService.GetPublishResourceStatusAsync();
                // The exchange ID combines the AE title, a new GUID in "N" format (32 hex digits,
                // no hyphens) and the local time. Each call therefore gets a distinct ID even for
                // the same source.
                var exchangeId = WrappedMwlProbeService.BuildLocalExchangeId(
                    sourceAETitle,
                    Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture),
                    DateTimeOffset.Now);
                // The same OnlineEnabled flag is passed for both online and publish enablement.
                // The endpoint is the entity's OnlineUrl.
                var probe = await new WrappedMwlProbeService().RunDefaultClosedEnvelopeProbeAsync(
                    source,
                    onlineEnabled: publishStatus.OnlineEnabled,
                    onlinePublishEnabled: publishStatus.OnlineEnabled,
                    endpoint: entity.OnlineUrl,
                    localExchangeId: exchangeId,
                    observedAtUtc: DateTimeOffset.UtcNow);

                // Only the RuntimeResponded status counts as success. ProbeResponded mirrors it,
                // and every other status, including any non-response, is a failure.
                result.Succeeded = probe.Status == WrappedMwlProbeDispatchStatus.RuntimeResponded;
                result.ProbeResponded = result.Succeeded;
                result.Inspected = probe.Inspected;
                result.Matched = probe.Matched;
                result.TruncationState = probe.TruncationState;
                result.Status = probe.Status.ToString();
                result.Detail = probe.Detail;
                result.FollowUp = "Use Run wrapped-MWL probe only for configured endpoints. Confirm without publish is held locally; it does not inspect SR CONFIRM_DRAND or send a wrapped response.";
                return result;
            }

            // Same setup as the probe branch, but it calls the publish service. Success requires
            // the Published status.
            if (operation == ConnectionDashboardRemoteWorklistQueryOperation.WrappedMwlPublish)
            {
                var source = new ExternalStorageAdaptor.RemoteApplicationEntity(
                    entity.FriendlyName,
                    entity.AETitle,
                    entity.Host,
                    entity.Port,
                    entity.ProfileId,
                    entity.IsEnabled);
                var publishStatus = await ConfigService.GetPublishResourceStatusAsync();
                var exchangeId = WrappedMwlProbeService.BuildLocalExchangeId(
                    sourceAETitle,
                    Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture),
                    DateTimeOffset.Now);
                var response = await new WrappedMwlPublishService().PublishDefaultProbeAsync(
                    source,
                    onlineEnabled: publishStatus.OnlineEnabled,
                    onlinePublishEnabled: publishStatus.OnlineEnabled,
                    endpoint: entity.OnlineUrl,
                    localExchangeId: exchangeId,
                    observedAtUtc: DateTimeOffset.UtcNow);

                // Succeeded, ProbeResponded and Published all take the same value, so a failed
                // publish also reports the probe as not responding.
                result.Succeeded = response.Status == WrappedMwlPublishDispatchStatus.Published;
                result.ProbeResponded = result.Succeeded;
                result.Published = result.Succeeded;
                result.Status = response.Status.ToString();
                result.Detail = response.Detail;
                result.FollowUp = result.Succeeded
                    ? "Use Publish wrapped-MWL only for selected, configured endpoints. This publishes the default bounded wrapped payload without inspecting SR CONFIRM_DRAND and without raw DICOM passthrough."
                    : "Do not publish until the endpoint probe succeeds and the consuming PACS confirms the local exchange id without publishing.";
                return result;
            }

            // Success requires the ConfirmedWithoutPublish status. Confirmed mirrors Succeeded,
            // and nothing is published on this path.
            if (operation == ConnectionDashboardRemoteWorklistQueryOperation.WrappedMwlConfirmWithoutPublish)
            {
                var source = new ExternalStorageAdaptor.RemoteApplicationEntity(
                    entity.FriendlyName,
                    entity.AETitle,
                    entity.Host,
                    entity.Port,
                    entity.ProfileId,
                    entity.IsEnabled);
                var publishStatus = await ConfigService.GetPublishResourceStatusAsync();
                var exchangeId = WrappedMwlProbeService.BuildLocalExchangeId(
                    sourceAETitle,
                    Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture),
                    DateTimeOffset.Now);
                var response = await new WrappedMwlPublishService().ConfirmDefaultProbeWithoutPublishAsync(
                    source,
                    onlineEnabled: publishStatus.OnlineEnabled,
                    onlinePublishEnabled: publishStatus.OnlineEnabled,
                    endpoint: entity.OnlineUrl,
                    localExchangeId: exchangeId,
                    observedAtUtc: DateTimeOffset.UtcNow);

                result.Succeeded = response.Status == WrappedMwlPublishDispatchStatus.ConfirmedWithoutPublish;
                result.ProbeResponded = result.Succeeded;
                result.Confirmed = result.Succeeded;
                result.Status = response.Status.ToString();
                result.Detail = response.Detail;
                result.FollowUp = result.Succeeded
                    ? "Partner confirmation is held locally under runtime/protocol. The default posture remains wrapped-envelope, show-if-any, graceful fallback until a consuming PACS confirms SR CONFIRM_DRAND."
                    : "Do not publish until the endpoint probe succeeds and the consuming PACS confirms the local exchange id without publishing.";
                return result;
            }

            // A blank modality becomes null, which leaves the C-FIND unfiltered by modality. Any
            // other value is trimmed.
            string modality = string.IsNullOrWhiteSpace(draft?.Modality) ? null : draft.Modality.Trim();
            // A missing calling AE becomes an empty string, so the interpolated texts below never
            // show the word "null".
            var callingAE = ConfigService.GetCallingAE() ?? string.Empty;

            // These defaults are overwritten by both branches below. Inspected and Matched stay
            // null on the C-ECHO path, which does not set them.
            result.Succeeded = true;
            result.Status = "Imposed worklist";
            result.Detail = $"Worklist for {callingAE} starts from imposed Unified Worklist Patient (Today). The shown patient is carried as StationName; a new Upload MWL imposes a new closed state.";
            result.Inspected = null;
            result.Matched = null;

            if (operation == ConnectionDashboardRemoteWorklistQueryOperation.Cfind)
            {
                // The query asks for scheduled procedure steps in worklist mode, with the
                // configured calling AE as the request source.
                var request = new DicomAppQueryRequest
                {
                    Kind = DicomQueryRetrieve.ScheduledProcedureStepKind,
                    RequestSource = callingAE,
                    QueryMode = DicomQueryMode.Worklist,
                    Modality = modality
                };
                // A new retrieve service backed by a fresh LocalModeService runs the query against
                // the saved entity. The response's Source field holds the page counters.
                var response = await new DicomRetrieveService(new LocalModeService()).QueryAsync(request, entity);
                var source = response.Source;
                result.Succeeded = response.Succeeded;
                result.ProbeResponded = response.ProbeResponded;
                result.Inspected = source.Inspected;
                result.Matched = source.Matched;
                result.TruncationState = source.TruncationState;
                result.Status = response.Succeeded
                    ? $"C-FIND {(response.ProbeResponded ? "responded" : "did not respond")}"
                    : "C-FIND failed";
                // A missing inspected or matched count is shown as 0 in the detail text, while the
                // result fields keep null.
                result.Detail = $"{source.AETitle}: {response.Detail}. Server-filtered page: inspected {source.Inspected ?? 0}, matched {source.Matched ?? 0}, bounded {source.TruncationState}.";
                return result;
            }

            // Any operation other than the three wrapped-MWL ones and C-FIND ends here with a
            // C-ECHO against an export record built from the same registry fields.
            var export = new ExternalStorageAdaptor.RemoteApplicationEntityExport(
                entity.FriendlyName,
                entity.AETitle,
                entity.Host,
                entity.Port,
                entity.ProfileId,
                entity.IsEnabled);
            // The probe calls with the configured local AE title, not the calling AE used for the
            // C-FIND above.
            var echo = await new CEchoProbe(ConfigService.GetLocalAETitle()).ProbeAsync(export);
            // Success needs both a response and an empty error. An echo that responded but
            // reported error text gives ProbeResponded true and Succeeded false.
            result.Succeeded = echo.Succeeded && string.IsNullOrWhiteSpace(echo.Error);
            result.ProbeResponded = echo.Succeeded;
            result.Status = echo.Succeeded ? "C-ECHO responded" : "C-ECHO did not respond";
            // Error text takes priority as the detail. Otherwise the detail shows the elapsed
            // milliseconds and the probe's status.
            result.Detail = !string.IsNullOrWhiteSpace(echo.Error)
                ? echo.Error
                : $"{export.AETitle}: C-ECHO {(echo.Succeeded ? "responded" : "did not respond")} in {echo.DurationMs} ms ({echo.Status}).";
            result.FollowUp = $"Received {echo.HitsReceived} SOP-class hit(s) from {export.AETitle}, matching calling AE {callingAE}, show-all.";
            return result;
        }

        /// <summary>
        /// Creates or replaces a single recent-source poll rule for a saved PACS-type source. Every
        /// limit is clamped, the entity and profile are prepared the same way as for bounded pull
        /// rules, and the rule is stored under its own ID.
        /// </summary>
        public Task<ConnectionDashboardRecentPollRuleActionResult> ApplyRecentSourcePollingRuleAsync(ConnectionDashboardRecentPollRuleDraft draft)
        {
            // A null draft becomes an empty one, so every numeric field below starts at zero and
            // takes its default.
            draft = draft ?? new ConnectionDashboardRecentPollRuleDraft();
            var sourceAETitle = Normalize(draft.SourceAETitle);
            if (string.IsNullOrWhiteSpace(sourceAETitle))
            {
                return Task.FromResult(BuildRecentPollRuleFailure("Select a saved PACS or peer connection first.", sourceAETitle));
            }

            var registeredEntities = ConfigService.GetRegisteredDicomRemoteApplicationEntities() ?? Array.Empty<DicomRemoteApplicationEntity>();
            var entity = registeredEntities.FirstOrDefault(candidate =>
                string.Equals(Normalize(candidate?.AETitle), sourceAETitle, StringComparison.OrdinalIgnoreCase));

            if (entity == null)
            {
                return Task.FromResult(BuildRecentPollRuleFailure("The selected connection is not saved in the remote source registry.", sourceAETitle));
            }

            // Sources using an HFA3 profile or acting as a modality are refused, for the same
            // reason as with bounded pull rules.
            if (IsHfa3Profile(entity.ProfileId) || string.Equals(BuildRoleKind(entity), "modality", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(BuildRecentPollRuleFailure("Inbound modality setups do not create recent remote polling rules.", sourceAETitle));
            }

            // The poll interval is clamped to 5–1440 minutes, and zero or less means 60; for
            // example, 3 becomes 5 and 2000 becomes 1440.
            var pollInterval = Math.Max(5, Math.Min(draft.PollIntervalMinutes <= 0 ? 60 : draft.PollIntervalMinutes, 1440));
            // The first-run lookback is clamped to 1–31 days with a default of 1; for example, 45
            // becomes 31.
            var lookbackDays = Math.Max(1, Math.Min(draft.LookbackDays <= 0 ? 1 : draft.LookbackDays, 31));
            // The query page size is clamped to 1–25 with a default of 25.
            var maxQueryResults = Math.Max(1, Math.Min(draft.MaxQueryResults <= 0 ? 25 : draft.MaxQueryResults, 25));
            // Studies per run are clamped to 1–10 and instances per run to 1–100. Each defaults to
            // 1, so an empty draft imports at most one study and one instance per run.
            var maxStudies = Math.Max(1, Math.Min(draft.MaxRetrieveStudiesPerRun <= 0 ? 1 : draft.MaxRetrieveStudiesPerRun, 10));
            var maxInstances = Math.Max(1, Math.Min(draft.MaxRetrieveInstancesPerRun <= 0 ? 1 : draft.MaxRetrieveInstancesPerRun, 100));
            var profileId = BuildGenericRemotePacsPullProfileId(entity.AETitle);
            var timestamp = DateTimeOffset.Now.ToString("o");

            // Mutate the already-loaded collections in place and persist once — no
            // registry re-read between mutation and save (same shape as ApplyPullRuleAsync).
            entity.AllowedServices = entity.AllowedServices ?? new List<string>();
            entity.PreferredQueryModels = entity.PreferredQueryModels ?? new List<string>();
            // The same three tokens as the bounded pull rule are ensured, so the entity allows
            // query and retrieve with the study-root model.
            EnsureRemoteSourceToken(entity.AllowedServices, "remote-query");
            EnsureRemoteSourceToken(entity.AllowedServices, "remote-retrieve");
            EnsureRemoteSourceToken(entity.PreferredQueryModels, "study-root");

            // Only a blank or previously generated generic-remote-pacs-pull profile is reassigned.
            // A profile the user chose is kept.
            if (string.IsNullOrWhiteSpace(entity.ProfileId) || Normalize(entity.ProfileId).StartsWith("generic-remote-pacs-pull-", StringComparison.OrdinalIgnoreCase))
            {
                entity.ProfileId = profileId;
            }

            entity.SourceRole = string.IsNullOrWhiteSpace(entity.SourceRole) ? "pacs" : entity.SourceRole;
            entity.TrustLevel = string.IsNullOrWhiteSpace(entity.TrustLevel) ? "known-pacs" : entity.TrustLevel;
            entity.SetupStatus = "needs-validation";
            entity.LastValidationStatus = "needs-validation";
            entity.LastValidationDetail = "Recent-source Query/Retrieve polling rule configured from Connections; run the rule before treating the source as validated.";
            entity.LastValidationAt = timestamp;

            // The entity is saved under its own AE title before the profile and rule, the same
            // order as the bounded pull rule.
            ConfigService.UpsertRegisteredDicomRemoteApplicationEntity(entity, entity.AETitle);

            var sourceDisplayName = Normalize(draft.SourceDisplayName) ?? Normalize(entity.FriendlyName) ?? entity.AETitle;
            ConfigService.UpsertRegisteredDicomAutomationProfile(new DicomAutomationProfile
            {
                ProfileId = profileId,
                TemplateId = "generic-remote-pacs-pull",
                DisplayName = sourceDisplayName + " Remote PACS Pull",
                IsEnabled = true,
                SetupStatus = "needs-validation",
                LastValidationStatus = "needs-validation",
                LastValidationDetail = "Created from Connections. Verify the remote AE, then run the recent-source poll rule.",
                LastValidationAt = timestamp,
                Notes = "Connections generated source-driven Remote PACS Pull setup."
            }, profileId);

            // The "-recent-poll" suffix differs from the manual and poll pull suffixes, and no
            // pull rule is removed here. A recent poll can therefore sit alongside a bounded pull
            // rule for the same profile.
            var ruleId = profileId + "-recent-poll";

            // The recent-source query mode uses LookbackDays together with the clamped caps. The
            // same rule ID makes repeated applies replace the rule instead of adding copies.
            ConfigService.UpsertRegisteredDicomAutomationRule(new DicomAutomationRule
            {
                RuleId = ruleId,
                FriendlyName = sourceDisplayName + " recent source poll",
                IsEnabled = true,
                ProfileId = profileId,
                SourceKind = "remote-query-retrieve",
                SourceRole = "pacs",
                SourceReference = entity.AETitle,
                TriggerKind = "poll-interval",
                ActionKind = "remote-query-retrieve",
                TargetKind = "retained-repository",
                AcceptancePolicy = "use-source-policy",
                ConflictPolicy = "skip-existing",
                PollIntervalMinutes = pollInterval,
                Modality = Normalize(draft.Modality),
                QueryMode = "recent-source",
                LookbackDays = lookbackDays,
                MaxQueryResults = maxQueryResults,
                MaxRetrieveStudiesPerRun = maxStudies,
                MaxRetrieveInstancesPerRun = maxInstances,
                SetupStatus = "needs-validation",
                LastValidationStatus = "needs-validation",
                LastValidationDetail = "Recent-source poll rule created with a date window, checkpoint cursor, and retrieve caps.",
                LastValidationAt = timestamp,
                Notes = "Connections generated; recent query is date-windowed, checkpointed, capped, and retain first."
            }, ruleId);

            return Task.FromResult(new ConnectionDashboardRecentPollRuleActionResult
            {
                Succeeded = true,
                Status = "Recent poll rule applied",
                Detail = $"Applied recent-source poll for {entity.AETitle}: first-run lookback {lookbackDays.ToString(CultureInfo.InvariantCulture)} day(s), every {pollInterval.ToString(CultureInfo.InvariantCulture)} minute(s), query page {maxQueryResults.ToString(CultureInfo.InvariantCulture)}, import up to {maxStudies.ToString(CultureInfo.InvariantCulture)} studies and {maxInstances.ToString(CultureInfo.InvariantCulture)} instance(s) per run.",
                SourceAETitle = entity.AETitle,
                RuleId = ruleId
            });
        }

        /// <summary>
        /// A blank preset ID fails before ConfigService is called. Otherwise the result reflects
        /// whatever TrySetActiveDicomMwlPreset returns.
        /// </summary>
        public Task<ConnectionDashboardMwlPresetActionResult> SetActiveMwlPresetAsync(string presetId)
        {
            var sNormalized = Normalize(presetId);
            if (string.IsNullOrWhiteSpace(sNormalized))
            {
                return Task.FromResult(new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Status = "MWL preset not changed",
                    Detail = "Select a worklist preset first."
                });
            }

            // A false return covers presets that are unknown or disabled. The same message is
            // shown for both.
            var sSucceeded = ConfigService.TrySetActiveDicomMwlPreset(sNormalized);
            return Task.FromResult(new ConnectionDashboardMwlPresetActionResult
            {
                Succeeded = sSucceeded,
                Status = sSucceeded ? "MWL preset selected" : "MWL preset not changed",
                Detail = sSucceeded
                    ? $"Selected {sNormalized}. Refresh the MWL cache to serve that preset."
                    : "The selected preset is unavailable or disabled.",
                PresetId = sNormalized
            });
        }

        /// <summary>
        /// Clones a source preset into a custom preset under a given or derived ID. Built-in IDs
        /// are refused, including IDs that only arise from derivation.
        /// </summary>
        public Task<ConnectionDashboardMwlPresetActionResult> SaveCustomMwlPresetAsync(ConnectionDashboardMwlPresetDraft draft)
        {
            var sourcePresetId = Normalize(draft?.SourcePresetId);
            var presetId = Normalize(draft?.PresetId);
            var displayName = Normalize(draft?.DisplayName);
            // The source preset and the display name are both required. A missing preset ID is
            // allowed because one is derived below.
            if (string.IsNullOrWhiteSpace(sourcePresetId) || string.IsNullOrWhiteSpace(displayName))
            {
                return Task.FromResult(new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Status = "MWL preset not saved",
                    Detail = "Select a source preset and enter a custom preset name before saving.",
                    PresetId = presetId
                });
            }

            if (string.IsNullOrWhiteSpace(presetId))
            {
                // The ID is built from the display name and the source preset ID. It goes through
                // the same built-in check as an ID the user typed.
                presetId = BuildCustomMwlPresetId(displayName, sourcePresetId);
            }

            // Built-in IDs cannot be overwritten, so a custom preset can never replace one.
            if (IsBuiltInMwlPresetId(presetId))
            {
                return Task.FromResult(new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Status = "MWL preset not saved",
                    Detail = "Built-in worklist presets cannot be renamed or deleted. Clone one first.",
                    PresetId = presetId
                });
            }

            // An optional positive integer is parsed from the draft's MaxEntries text and stored
            // on the preset.
            var maxEntries = ParseOptionalPositiveInt(draft.MaxEntries);
            // The source preset ID is passed with the new preset so the upsert can use it as the
            // base. A false return covers a missing source preset or an invalid preset.
            var sSucceeded = ConfigService.UpsertCustomDicomMwlPreset(new DicomMwlPreset
            {
                PresetId = presetId,
                DisplayName = displayName,
                IsEnabled = draft.IsEnabled,
                SourceKind = Normalize(draft.SourceKind),
                MaxEntries = maxEntries,
                Notes = Normalize(draft.Notes)
            }, sourcePresetId);

            return Task.FromResult(new ConnectionDashboardMwlPresetActionResult
            {
                Succeeded = sSucceeded,
                Status = sSucceeded ? "MWL preset saved" : "MWL preset not saved",
                Detail = sSucceeded
                    ? $"Saved custom worklist preset {displayName}. Use preset to make it active, then refresh the MWL cache."
                    : "The source preset was unavailable or the custom preset was invalid.",
                PresetId = presetId
            });
        }

        /// <summary>
        /// Deletes a custom preset. Blank IDs and built-in IDs are refused before ConfigService is
        /// called.
        /// </summary>
        public Task<ConnectionDashboardMwlPresetActionResult> DeleteCustomMwlPresetAsync(string presetId)
        {
            var sNormalized = Normalize(presetId);
            if (string.IsNullOrWhiteSpace(sNormalized))
            {
                return Task.FromResult(new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Status = "MWL preset not deleted",
                    Detail = "Select a custom preset before deleting.",
                    PresetId = sNormalized
                });
            }

            // Built-in presets are never deleted, so there is always a preset to fall back to or
            // clone from.
            if (IsBuiltInMwlPresetId(sNormalized))
            {
                return Task.FromResult(new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Status = "MWL preset not deleted",
                    Detail = "Built-in worklist presets are kept as restore anchors.",
                    PresetId = sNormalized
                });
            }

            // A false return means no custom preset with that ID was found.
            var sSucceeded = ConfigService.DeleteCustomDicomMwlPreset(sNormalized);
            return Task.FromResult(new ConnectionDashboardMwlPresetActionResult
            {
                Succeeded = sSucceeded,
                Status = sSucceeded ? "MWL preset deleted" : "MWL preset not deleted",
                Detail = sSucceeded
                    ? $"Deleted custom worklist preset {sNormalized}. Active preset falls back to Unified Patient/today when needed."
                    : "The selected custom preset was not found.",
                PresetId = sNormalized
            });
        }

        /// <summary>
        /// Creates or replaces a calling-AE filter rule inside a preset. The preset ID and the
        /// calling AE title must both be present.
        /// </summary>
        public Task<ConnectionDashboardMwlPresetActionResult> SaveMwlCallingAeRuleAsync(ConnectionDashboardMwlCallingAeRuleDraft draft)
        {
            var sPresetId = Normalize(draft?.PresetId);
            var sCallingAeTitle = Normalize(draft?.CallingAETitle);
            if (string.IsNullOrWhiteSpace(sPresetId) || string.IsNullOrWhiteSpace(sCallingAeTitle))
            {
                return Task.FromResult(new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Status = "MWL rule not saved",
                    Detail = "Select a preset and enter a calling AE title before saving.",
                    PresetId = sPresetId
                });
            }

            // An optional positive integer is parsed from the draft's MaxResults text, the same
            // way preset MaxEntries are parsed.
            var sMaxResults = ParseOptionalPositiveInt(draft.MaxResults);
            // Without a rule ID, one is built from the lowercased calling AE; for example,
            // "CT_SCANNER" becomes "mwl-ct_scanner". Saving again for the same calling AE
            // therefore targets the same rule.
            var sRuleId = Normalize(draft.RuleId) ?? $"mwl-{sCallingAeTitle.ToLowerInvariant()}";
            // PreviousRuleId is passed through without normalizing, so the upsert can replace the
            // rule under its old ID when it has been renamed.
            var sSucceeded = ConfigService.UpsertDicomMwlCallingAeRule(sPresetId, new DicomMwlCallingAeRule
            {
                RuleId = sRuleId,
                CallingAETitle = sCallingAeTitle,
                IsEnabled = draft.IsEnabled,
                Modality = Normalize(draft.Modality),
                ScheduledStationAETitle = Normalize(draft.ScheduledStationAETitle),
                ScheduledStationName = Normalize(draft.ScheduledStationName),
                MaxResults = sMaxResults,
                Notes = Normalize(draft.Notes)
            }, draft.PreviousRuleId);

            return Task.FromResult(new ConnectionDashboardMwlPresetActionResult
            {
                Succeeded = sSucceeded,
                Status = sSucceeded ? "MWL calling AE rule saved" : "MWL rule not saved",
                Detail = sSucceeded
                    ? $"Saved calling-AE filter for {sCallingAeTitle}. Matching MWL C-FIND requests now use this preset rule."
                    : "The selected MWL preset was unavailable or the rule was invalid.",
                PresetId = sPresetId,
                RuleId = sRuleId
            });
        }
    }
}
