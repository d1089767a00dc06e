using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Entities;
using AlbeRo.Models;
using AlbeRo.Services;

namespace AlbeRo.Classes
{
    /// <summary>The kinds of connection the add-connection wizard sets up.</summary>
    public enum ConnectionProfileType
    {
        Unknown,
        Modality,
        Pacs,
        Peer,
        OptosLocalSource
    }

    /// <summary>One kind of connection as the wizard names it, with the set-up template its profile comes from.</summary>
    public sealed class ConnectionProfileDefinition
    {
        public ConnectionProfileType Type { get; set; }
        public string KindLabel { get; set; }
        public string RoleKind { get; set; }
        public string TemplateId { get; set; }

        private static readonly IReadOnlyList<ConnectionProfileDefinition> sAll = new[]
        {
            new ConnectionProfileDefinition { Type = ConnectionProfileType.Modality, KindLabel = "Modality", RoleKind = "modality", TemplateId = "generic-modality-send" },
            new ConnectionProfileDefinition { Type = ConnectionProfileType.Pacs, KindLabel = "PACS", RoleKind = "pacs", TemplateId = "generic-remote-pacs-pull" },
            new ConnectionProfileDefinition { Type = ConnectionProfileType.Peer, KindLabel = "Peer workstation", RoleKind = "peer", TemplateId = "generic-peer-exchange" },
            new ConnectionProfileDefinition { Type = ConnectionProfileType.OptosLocalSource, KindLabel = "Optos folder", RoleKind = "optos-local", TemplateId = "optos-local-folder" },
        };

        public static ConnectionProfileDefinition For(ConnectionProfileType type) => sAll.FirstOrDefault(profile => profile.Type == type);

        /// <summary>The kind of a role word ("modality", "pacs", "peer", "optos-local"); Unknown for anything else.</summary>
        public static ConnectionProfileType TypeOfRole(string roleKind)
        {
            string role = (roleKind ?? string.Empty).Trim();
            ConnectionProfileDefinition profile = sAll.FirstOrDefault(p => string.Equals(p.RoleKind, role, StringComparison.OrdinalIgnoreCase));
            return profile?.Type ?? ConnectionProfileType.Unknown;
        }
    }

    /// <summary>A saved connection as the operations work on it (a registered remote AE, or the Optos folder source).</summary>
    public sealed class DicomConnectionRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Direction { get; set; }
        public string AETitle { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string RoleKind { get; set; }
        public string ProfileId { get; set; }
        public ConnectionProfileType ProfileType { get; set; }

        public static DicomConnectionRecord FromEntity(DicomRemoteApplicationEntity entity)
        {
            if (entity == null)
            {
                return null;
            }

            string role = ConnectionDashboardService.BuildRoleKind(entity);
            return new DicomConnectionRecord
            {
                Id = entity.AETitle,
                Name = string.IsNullOrWhiteSpace(entity.FriendlyName) ? entity.AETitle : entity.FriendlyName.Trim(),
                Direction = entity.Direction,
                AETitle = entity.AETitle,
                Host = entity.Host,
                Port = entity.Port,
                RoleKind = role,
                ProfileId = entity.ProfileId,
                ProfileType = ConnectionProfileDefinition.TypeOfRole(role),
            };
        }
    }

    public enum ConnectionCrudOperationKind
    {
        SaveFromDetail,
        Test
    }

    /// <summary>Saves and finds the dashboard's connections in the remote AE registry (through the dashboard service).</summary>
    public sealed class ConnectionCrudService
    {
        public static ConnectionCrudService Instance { get; } = new ConnectionCrudService();

        /// <summary>Saves the detail editor's draft; the saved record, or an exception saying why it was not saved.</summary>
        public async Task<DicomConnectionRecord> SaveFromDetailAsync(ConnectionDashboardConnectionDraft draft, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ConnectionDashboardConnectionActionResult result = await ConnectionDashboardService.Instance.CreateConnectionAsync(draft).ConfigureAwait(false);
            if (result == null || !result.Succeeded)
            {
                throw new InvalidOperationException(result?.Detail ?? "The connection was not saved.");
            }

            return DicomConnectionRecord.FromEntity(ConfigService.GetRegisteredDicomRemoteApplicationEntity(result.SourceAETitle))
                ?? new DicomConnectionRecord { Id = result.SourceAETitle, Name = draft?.FriendlyName ?? result.SourceAETitle, AETitle = result.SourceAETitle, Direction = draft?.Direction };
        }

        /// <summary>
        /// The saved connection a set-up check of this kind runs against: the Optos folder source when its folder is chosen,
        /// else the newest saved remote AE made from the template (or, failing that, of the kind's role); null when none is saved.
        /// </summary>
        public Task<DicomConnectionRecord> FindRecordForVerifyAsync(ConnectionProfileType profileType, string templateName, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (profileType == ConnectionProfileType.OptosLocalSource)
            {
                OptosLocalConnectionSettings settings = OptosLocalConnectionSettings.FromApp();
                return Task.FromResult(!settings.IsConfigured
                    ? null
                    : new DicomConnectionRecord
                    {
                        Id = "optos-local",
                        Name = "Optos folder",
                        Direction = "inbound",
                        Host = settings.TargetLabel,
                        RoleKind = "optos-local",
                        ProfileType = ConnectionProfileType.OptosLocalSource,
                    });
            }

            ConnectionProfileDefinition profile = ConnectionProfileDefinition.For(profileType);
            List<DicomRemoteApplicationEntity> entities = (ConfigService.GetRegisteredDicomRemoteApplicationEntities() ?? Array.Empty<DicomRemoteApplicationEntity>())
                .Where(entity => entity != null && !string.IsNullOrWhiteSpace(entity.AETitle))
                .ToList();
            DicomRemoteApplicationEntity match =
                entities.LastOrDefault(entity => !string.IsNullOrWhiteSpace(templateName) && (entity.ProfileId ?? string.Empty).StartsWith(templateName, StringComparison.OrdinalIgnoreCase))
                ?? entities.LastOrDefault(entity => profile != null && string.Equals(ConnectionDashboardService.BuildRoleKind(entity), profile.RoleKind, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(DicomConnectionRecord.FromEntity(match));
        }
    }

    /// <summary>Tells the DICOM services that a connection changed, so they read the registries afresh.</summary>
    public sealed class RuleReloadService
    {
        public static RuleReloadService Instance { get; } = new RuleReloadService();

        /// <summary>Reloads the DICOM settings (remote AEs, rules, presets) now and notes the change in the support log.</summary>
        public void NotifyCrudChangedNow(ConnectionCrudOperationKind kind, string direction, string name)
        {
            _ = ReloadAsync(kind, direction, name);
        }

        private static async Task ReloadAsync(ConnectionCrudOperationKind kind, string direction, string name)
        {
            try
            {
                await ConfigService.LoadDicomSettings().ConfigureAwait(false);
                await App.AppendSupportDiagnosticAsync("ConnectionsDashboard",
                    "stage=connection-registry-reloaded change=" + kind + " direction=" + (direction ?? "(none)") + " name=" + (name ?? "(none)"), null).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("ConnectionsDashboard", "stage=connection-registry-reload-failed", ex).ConfigureAwait(false);
            }
        }
    }

    public enum DicomOperationKind
    {
        VerifySetup
    }

    public enum OperationSourceKind
    {
        User,
        Scheduler,
        System
    }

    /// <summary>Who asked for an operation, why and from where.</summary>
    public sealed class OperationSource
    {
        public OperationSource(OperationSourceKind kind, string actor, string reason, string origin, DateTimeOffset requestedAt)
        {
            Kind = kind;
            Actor = actor;
            Reason = reason;
            Origin = origin;
            RequestedAt = requestedAt;
        }

        public OperationSourceKind Kind { get; }
        public string Actor { get; }
        public string Reason { get; }
        public string Origin { get; }
        public DateTimeOffset RequestedAt { get; }
    }

    /// <summary>One operation asked of a saved connection.</summary>
    public sealed class RemoteOperationRequest
    {
        public string RequestId { get; set; }
        public DicomOperationKind Kind { get; set; }
        public DicomConnectionRecord Target { get; set; }
        public OperationSource Source { get; set; }
    }

    public sealed class DefaultOperationRequestFactory
    {
        public static DefaultOperationRequestFactory Instance { get; } = new DefaultOperationRequestFactory();

        public Task<RemoteOperationRequest> CreateVerifySetupAsync(DicomConnectionRecord record, OperationSource source, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(new RemoteOperationRequest
            {
                RequestId = Guid.NewGuid().ToString("N"),
                Kind = DicomOperationKind.VerifySetup,
                Target = record,
                Source = source,
            });
        }
    }

    /// <summary>What an operation on a connection came to.</summary>
    public sealed class RemoteOperationExecutionResult
    {
        public string RequestId { get; set; }
        public DicomOperationKind Kind { get; set; }
        public DicomConnectionRecord Target { get; set; }
        public OperationSource Source { get; set; }
        public bool Success { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string FollowUp { get; set; }
        public string AuditFolderPath { get; set; }
        public DateTimeOffset StartedAt { get; set; }
        public DateTimeOffset FinishedAt { get; set; }
    }

    /// <summary>
    /// Runs an operation on a saved connection: a set-up check of a remote AE is its C-ECHO verification through the
    /// dashboard service; of the Optos folder source, the Optos connector's own reading of the folder.
    /// </summary>
    public sealed class ConnectionRuntimeService
    {
        public static ConnectionRuntimeService Instance { get; } = new ConnectionRuntimeService();

        public async Task<RemoteOperationExecutionResult> ExecuteAsync(RemoteOperationRequest request, CancellationToken cancellationToken)
        {
            var result = new RemoteOperationExecutionResult
            {
                RequestId = request?.RequestId,
                Kind = request?.Kind ?? DicomOperationKind.VerifySetup,
                Target = request?.Target,
                Source = request?.Source,
                StartedAt = DateTimeOffset.Now,
            };

            if (request?.Target == null)
            {
                result.Status = "No connection";
                result.Detail = "No saved connection was given to check.";
                result.FinishedAt = DateTimeOffset.Now;
                return result;
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (request.Target.ProfileType == ConnectionProfileType.OptosLocalSource)
            {
                string health = OptosLocalConnectorService.Instance.CurrentHealthState;
                result.Success = string.Equals(health, "watching", StringComparison.OrdinalIgnoreCase);
                result.Status = string.IsNullOrWhiteSpace(health) ? "not started" : health;
                result.Detail = result.Success
                    ? "The Optos folder is being watched."
                    : "The Optos folder is not being watched (" + result.Status + ").";
                result.FollowUp = result.Success ? null : "Open Config > Optos and choose the Optos folder again.";
            }
            else
            {
                ConnectionDashboardVerifyResult verify = await ConnectionDashboardService.Instance.VerifyRemoteSourceAsync(request.Target.AETitle).ConfigureAwait(false);
                result.Success = verify?.Succeeded == true;
                result.Status = verify?.Status ?? "Not verified";
                result.Detail = verify?.Detail;
                result.FollowUp = verify?.FollowUp;
                result.AuditFolderPath = verify?.AuditFolderPath;
            }

            result.FinishedAt = DateTimeOffset.Now;
            return result;
        }
    }

    /// <summary>How the dashboard words an operation's outcome.</summary>
    public static class DicomOperationOutcomeFormatter
    {
        public static string BuildDashboardStatusText(RemoteOperationExecutionResult result)
        {
            if (result == null)
            {
                return "Not checked";
            }

            return (result.Success ? "Verified" : "Not verified") + (string.IsNullOrWhiteSpace(result.Status) ? string.Empty : " (" + result.Status.Trim() + ")");
        }

        public static string BuildOutcomeTitle(RemoteOperationExecutionResult result)
        {
            return result?.Success == true ? "Set-up check passed" : "Set-up check did not pass";
        }

        public static string BuildUserResult(RemoteOperationExecutionResult result)
        {
            if (result == null)
            {
                return "The check did not run.";
            }

            string target = result.Target?.Name ?? result.Target?.AETitle ?? "The connection";
            return string.IsNullOrWhiteSpace(result.Detail)
                ? target + (result.Success ? " answered." : " did not answer.")
                : result.Detail.Trim();
        }

        public static string BuildOutcomeExplanation(RemoteOperationExecutionResult result)
        {
            if (result?.Success == true)
            {
                return "Images can be sent and received with this connection.";
            }

            return string.IsNullOrWhiteSpace(result?.FollowUp)
                ? "Check the AE title, host and port on both sides, and that the other side lists this workstation, then check again."
                : result.FollowUp.Trim();
        }
    }

    /// <summary>What the detail pane offers for the selected connection's set-up: its kind, the next step and the steps to copy.</summary>
    public sealed class ConnectionProfileDetail
    {
        public string TemplateId { get; set; }
        public string KindLabel { get; set; }
        public string VerifyTargetName { get; set; }
        public bool ShowVerifyBanner { get; set; }
        public bool IsBusy { get; set; }
        public string PrimaryActionId { get; set; }
        public string PrimaryActionLabel { get; set; }
        public string InstructionsText { get; set; }
        public string StepsText { get; set; }
        public string ActionStatusText { get; set; }

        /// <summary>Clears what the last action said, before it runs again.</summary>
        public void ResetActionState()
        {
            IsBusy = false;
            ActionStatusText = null;
        }
    }

    /// <summary>The set-up guidance of a connection: which step comes next, and the instructions for the other side.</summary>
    public static class ConnectorOnboardingProfileService
    {
        public const string RetryVerifyActionId = "retry-verify";
        public const string OpenAdvancedActionId = "open-advanced";
        public const string CopyInstructionsActionId = "copy-instructions";
        public const string CopyStepsActionId = "copy-steps";
        public const string AlreadyDoneActionId = "already-done";

        /// <summary>The guidance for a connection row (null for a row that is not a saved remote AE).</summary>
        public static ConnectionProfileDetail BuildDetail(ConnectionDashboardRow row, string localAeTitle, string localAddress, string localPort)
        {
            if (row?.IsRemoteSource != true)
            {
                return null;
            }

            ConnectionProfileType type = ConnectionProfileDefinition.TypeOfRole(row.RoleKind);
            ConnectionProfileDefinition profile = ConnectionProfileDefinition.For(type) ?? ConnectionProfileDefinition.For(ConnectionProfileType.Pacs);
            bool verified = row.StatusKind == StatusKind.Ok;
            bool failed = row.StatusKind == StatusKind.Err || row.StatusKind == StatusKind.Error;
            string name = string.IsNullOrWhiteSpace(row.Name) ? row.SourceAETitle : row.Name.Trim();
            string target = "AE title " + (localAeTitle ?? "(not set)") + ", address " + (localAddress ?? "(this PC)") + ", port " + (localPort ?? "(not set)");
            string instructions = type == ConnectionProfileType.Modality
                ? "On " + name + ", add a DICOM destination (storage) with " + target + "."
                : "On " + name + ", add this workstation as a DICOM node with " + target + ", and allow it to query and retrieve.";
            string steps = string.Join(Environment.NewLine, new[]
            {
                "1. " + instructions,
                "2. In this dashboard, check " + name + " (" + (row.Endpoint ?? row.SourceAETitle) + ") with Verify.",
                type == ConnectionProfileType.Modality
                    ? "3. Send one test exam and confirm it arrives in the inbox."
                    : "3. Apply a pull rule and run it once before relying on it.",
            });

            return new ConnectionProfileDetail
            {
                TemplateId = NormalizeTemplate(row.ProfileId) ?? profile.TemplateId,
                KindLabel = profile.KindLabel,
                VerifyTargetName = name,
                ShowVerifyBanner = !verified,
                PrimaryActionId = verified ? CopyStepsActionId : failed ? RetryVerifyActionId : CopyInstructionsActionId,
                PrimaryActionLabel = verified ? "Copy steps" : failed ? "Check again" : "Copy instructions",
                InstructionsText = instructions,
                StepsText = steps,
            };
        }

        private static string NormalizeTemplate(string profileId)
        {
            string id = string.IsNullOrWhiteSpace(profileId) ? null : profileId.Trim();
            if (id == null)
            {
                return null;
            }

            foreach (ConnectionProfileType type in new[] { ConnectionProfileType.Modality, ConnectionProfileType.Pacs, ConnectionProfileType.Peer })
            {
                string template = ConnectionProfileDefinition.For(type).TemplateId;
                if (id.StartsWith(template, StringComparison.OrdinalIgnoreCase))
                {
                    return template;
                }
            }

            return id;
        }
    }
}

namespace AlbeRo.Classes
{
    /// <summary>The Optos folder source as the settings hold it: whether a folder is granted, and its path.</summary>
    public sealed class OptosLocalConnectionSettings
    {
        public bool IsConfigured { get; private set; }

        public string TargetLabel { get; private set; }

        public static OptosLocalConnectionSettings FromApp()
        {
            bool granted = ConfigService.HasOptosLocalStoreGrant();
            string path = ConfigService.GetOptosLocalStoreGrantPath();
            return new OptosLocalConnectionSettings
            {
                IsConfigured = granted,
                TargetLabel = string.IsNullOrWhiteSpace(path) ? "Optos folder" : path.Trim(),
            };
        }
    }
}
