using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Network;
using Microsoft.Extensions.Logging;
using Windows.Storage.AccessCache;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The DICOM listener of this node: one fo-dicom server (DicomServerFactory) on the configured port and AE title,
    /// running <see cref="CStoreSCP"/> per association. Started by the runtime coordinator, restarted from the settings
    /// page (<see cref="Restart"/>) and by the health tick's self-heal; <see cref="LastStatus"/> is what the pages read.
    /// </summary>
    public partial class DicomReceiver
    {
        public enum ListenerState
        {
            Stopped,
            Starting,
            Running,
            Failed
        }

        public sealed class ListenerStatus
        {
            public ListenerState State { get; set; }
            public string Message { get; set; }
            public string Details { get; set; }
            public string IPAddress { get; set; }
            public int Port { get; set; }
            public string AETitle { get; set; }
            public bool IsListening => State == ListenerState.Running;
        }

        private const string DefaultAETitle = "STORESCP";
        private const int DefaultPort = 104;
        private const string InboxRootToken = "InboxRootToken";

        private static readonly SemaphoreSlim mServerLock = new SemaphoreSlim(1, 1);
        private static IDicomServer mServer;
        private static ListenerStatus mLastStatus = new ListenerStatus { State = ListenerState.Stopped, Message = "Not started" };
        private static bool isRunning;
        private static int sListenerSelfHealRunning;
        private static int sConsecutiveListenerSelfHealFailures;
        private static long sReceiveRequests;
        private static long sPendingReceives;
        private static DateTimeOffset sLastSelfHealAttemptUtc = DateTimeOffset.MinValue;

        /// <summary>Script names earlier versions wrote beside Enable-DicomInbound.ps1; removed when the scripts are rewritten.</summary>
        private static readonly string[] ReplacedScriptNames = { "Enable-DicomInbound.bat", "EnableDicomInbound.ps1", "EnableDicomInbound.cmd" };

        /// <summary>The listener's state as last recorded (never null).</summary>
        public static ListenerStatus LastStatus => mLastStatus;

        /// <summary>C-STORE requests being handled right now.</summary>
        public static long PendingReceives => Interlocked.Read(ref sPendingReceives);

        /// <summary>True while the server is up.</summary>
        public static bool IsRunning => isRunning && mServer?.IsListening == true;

        /// <summary>Starts the listener when it is not already listening; answers the recorded status.</summary>
        public static async Task<ListenerStatus> StartAsync()
        {
            await mServerLock.WaitAsync();
            try
            {
                if (mServer != null && mServer.IsListening)
                {
                    return mLastStatus;
                }

                DisposeCurrentServer();
                return await StartCoreAsync();
            }
            finally
            {
                mServerLock.Release();
            }
        }

        /// <summary>Stops the listener (open associations are closed).</summary>
        public static async Task<ListenerStatus> StopAsync()
        {
            await mServerLock.WaitAsync();
            try
            {
                DisposeCurrentServer();
                return await RecordStatusAsync(ListenerState.Stopped, "DICOM listener stopped", null, mLastStatus?.IPAddress, mLastStatus?.Port ?? 0, mLastStatus?.AETitle, true);
            }
            finally
            {
                mServerLock.Release();
            }
        }

        /// <summary>
        /// The health tick's check: a listener that should run but does not is re-armed, at most once per self-heal
        /// interval (1, 2, 4 … 30 minutes after consecutive failures).
        /// </summary>
        public static Task CheckListenerHealthAsync()
        {
            var status = mLastStatus;
            bool wanted = status != null && status.State != ListenerState.Stopped;
            if (!wanted || (mServer != null && mServer.IsListening))
            {
                return Task.CompletedTask;
            }

            var now = DateTimeOffset.UtcNow;
            if (now - sLastSelfHealAttemptUtc < ListenerSelfHealIntervalFor(Volatile.Read(ref sConsecutiveListenerSelfHealFailures)))
            {
                return Task.CompletedTask;
            }

            sLastSelfHealAttemptUtc = now;
            return MaybeAttemptListenerSelfHealAsync(mServer == null ? "server-missing" : "server-not-listening", status);
        }

        private static void DisposeCurrentServer()
        {
            var server = mServer;
            mServer = null;
            isRunning = false;
            if (server == null)
            {
                return;
            }

            try
            {
                server.Dispose();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("DicomServer dispose failed", ex);
            }
        }

        private static async Task<ListenerStatus> StartCoreAsync()
        {
            DicomSettings settings = null;
            try
            {
                settings = await ConfigService.GetDicomSettings();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("DicomServer settings load failed", ex);
            }

            string aeTitle = LORVIDEX.Core.Identity.AeTitle.Normalize(settings?.AETitle);
            if (string.IsNullOrWhiteSpace(aeTitle))
            {
                aeTitle = DefaultAETitle;
            }

            int port = settings != null && settings.Port > 0 && settings.Port <= 65535 ? settings.Port : DefaultPort;
            string ipAddress = settings?.UseIpv6 == true ? "::" : "0.0.0.0";

            await RecordStatusAsync(ListenerState.Starting, "Starting DICOM listener", null, ipAddress, port, aeTitle, false);
            try
            {
                mServer = DicomServerFactory.Create<CStoreSCP>(ipAddress, port, null, Encoding.UTF8, null, aeTitle);
                if (mServer.IsListening)
                {
                    return await RecordStatusAsync(ListenerState.Running, "Listening", "AE " + aeTitle + " on port " + port.ToString(CultureInfo.InvariantCulture), ipAddress, port, aeTitle, true);
                }

                DisposeCurrentServer();
                return await RecordStatusAsync(ListenerState.Failed, "DICOM listener did not start", "server-not-listening", ipAddress, port, aeTitle, true);
            }
            catch (Exception ex)
            {
                DisposeCurrentServer();
                return await RecordStatusAsync(ListenerState.Failed, "DICOM listener could not open port " + port.ToString(CultureInfo.InvariantCulture), ex.Message, ipAddress, port, aeTitle, true, ex);
            }
        }

        /// <summary>Next self-heal attempt after so many failures in a row: 1, 2, 4 … up to 30 minutes.</summary>
        private static TimeSpan ListenerSelfHealIntervalFor(int consecutiveFailures)
        {
            if (consecutiveFailures <= 0)
            {
                return TimeSpan.FromMinutes(1);
            }

            double minutes = Math.Min(30, Math.Pow(2, Math.Min(consecutiveFailures, 5)));
            return TimeSpan.FromMinutes(minutes);
        }

        /// <summary>The listener's facts as telemetry properties (dicomListening, dicomAeTitle, dicomPort, dicomState).</summary>
        public static Dictionary<string, string> ReadListenerTelemetryProperties()
        {
            var status = mLastStatus;
            return new Dictionary<string, string>
            {
                ["dicomListening"] = (status?.IsListening == true) ? "true" : "false",
                ["dicomAeTitle"] = string.IsNullOrWhiteSpace(status?.AETitle) ? "(none)" : status.AETitle,
                ["dicomPort"] = (status?.Port ?? 0).ToString(CultureInfo.InvariantCulture),
                ["dicomState"] = (status?.State ?? ListenerState.Stopped).ToString(),
                ["dicomPendingReceives"] = PendingReceives.ToString(CultureInfo.InvariantCulture)
            };
        }

        /// <summary>True when the user granted the standard inbox folder (its FutureAccessList token is kept).</summary>
        public static bool HasInboxFolderGrant()
        {
            try
            {
                return StorageApplicationPermissions.FutureAccessList.ContainsItem(InboxRootToken);
            }
            catch
            {
                return false;
            }
        }

        private partial class CStoreSCP
        {
            private static readonly TimeSpan RejectLogWindow = TimeSpan.FromMinutes(10);

            public CStoreSCP(INetworkStream stream, Encoding fallbackEncoding, ILogger log, DicomServiceDependencies dependencies)
                : base(stream, fallbackEncoding, log, dependencies)
            {
            }

            private string LocalAETitle => UserState as string ?? DicomReceiver.LastStatus?.AETitle ?? DefaultAETitle;

            public async Task OnReceiveAssociationRequestAsync(DicomAssociation association)
            {
                string calledAe = LORVIDEX.Core.Identity.AeTitle.Normalize(association?.CalledAE);
                if (!string.IsNullOrWhiteSpace(calledAe)
                    && !LORVIDEX.Core.Identity.AeTitle.Equals(calledAe, LocalAETitle))
                {
                    if (TryClaimRejectLogSlot("called-ae|" + calledAe.ToUpperInvariant(), out var suppressed))
                    {
                        await App.AppendSupportDiagnosticAsync(
                            "DicomServer",
                            "stage=association-rejected reason=called-ae-not-recognized callingAe=" + QuoteForLog(association?.CallingAE)
                            + " calledAe=" + QuoteForLog(calledAe) + " localAe=" + LocalAETitle
                            + " remoteHost=" + (association?.RemoteHost ?? "(unknown)")
                            + (suppressed > 0 ? " suppressedSinceLastLine=" + suppressed.ToString(CultureInfo.InvariantCulture) : string.Empty));
                    }

                    await SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.CalledAENotRecognized);
                    return;
                }

                foreach (var pc in association.PresentationContexts)
                {
                    if (pc.AbstractSyntax == DicomUID.Verification
                        || pc.AbstractSyntax == DicomUID.StorageCommitmentPushModel
                        || pc.AbstractSyntax == DicomUID.ModalityWorklistInformationModelFind
                        || pc.AbstractSyntax == DicomUID.PatientRootQueryRetrieveInformationModelFind
                        || pc.AbstractSyntax == DicomUID.StudyRootQueryRetrieveInformationModelFind
                        || pc.AbstractSyntax == DicomUID.PatientRootQueryRetrieveInformationModelMove
                        || pc.AbstractSyntax == DicomUID.StudyRootQueryRetrieveInformationModelMove
                        || pc.AbstractSyntax == DicomUID.PatientRootQueryRetrieveInformationModelGet
                        || pc.AbstractSyntax == DicomUID.StudyRootQueryRetrieveInformationModelGet)
                    {
                        pc.AcceptTransferSyntaxes(AcceptedTransferSyntaxes);
                    }
                    else
                    {
                        // Every other abstract syntax is a storage SOP class offered for C-STORE.
                        pc.AcceptTransferSyntaxes(AcceptedImageTransferSyntaxes);
                    }
                }

                // Where each device calls from: a report that fails at its registered address follows it there.
                DicomDeviceAddressFollower.ObserveAssociation(association.CallingAE, association.RemoteHost);
                await SendAssociationAcceptAsync(association);
            }

            public Task OnReceiveAssociationReleaseRequestAsync()
            {
                return SendAssociationReleaseResponseAsync();
            }

            public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
            {
                _ = App.AppendSupportDiagnosticAsync(
                    "DicomServer",
                    "stage=association-aborted source=" + source + " reason=" + reason + " callingAe=" + QuoteForLog(Association?.CallingAE));
            }

            public void OnConnectionClosed(Exception exception)
            {
                if (exception != null)
                {
                    _ = App.AppendSupportDiagnosticAsync(
                        "DicomServer",
                        "stage=connection-closed-with-error callingAe=" + QuoteForLog(Association?.CallingAE),
                        exception);
                }
            }

            public Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request)
            {
                _ = App.AppendSupportDiagnosticAsync(
                    "DicomServer",
                    "stage=c-echo callingAe=" + QuoteForLog(Association?.CallingAE) + " remoteHost=" + (Association?.RemoteHost ?? "(unknown)"));
                return Task.FromResult(new DicomCEchoResponse(request, DicomStatus.Success));
            }

            /// <summary>
            /// C-FIND: the modality worklist answers from the local MWL cache; patient/study root queries answer from
            /// the local DICOM index (the instances this node keeps).
            /// </summary>
            public IAsyncEnumerable<DicomCFindResponse> OnCFindRequestAsync(DicomCFindRequest request)
            {
                var responses = new List<DicomCFindResponse>();
                try
                {
                    if (request.SOPClassUID == DicomUID.ModalityWorklistInformationModelFind)
                    {
                        var result = LocalDicomModalityWorklistService.Instance
                            .QueryAsync(Association?.CallingAE, request.Dataset, Association?.RemoteHost).GetAwaiter().GetResult();
                        if (result == null || !result.Success)
                        {
                            _ = App.AppendSupportDiagnosticAsync(
                                "DicomMwl",
                                "stage=c-find-failed callingAe=" + QuoteForLog(Association?.CallingAE) + " detail=" + (result?.FailureDetail ?? "(none)"));
                            responses.Add(new DicomCFindResponse(request, DicomStatus.ProcessingFailure));
                            return new BufferedCFindResponses(responses);
                        }

                        foreach (var dataset in result.ResponseDatasets ?? Array.Empty<DicomDataset>())
                        {
                            responses.Add(new DicomCFindResponse(request, DicomStatus.Pending) { Dataset = dataset });
                        }

                        responses.Add(new DicomCFindResponse(request, DicomStatus.Success));
                        return new BufferedCFindResponses(responses);
                    }

                    if (TryRefuseQueryRetrievePeer("find", out var refusal, out _))
                    {
                        responses.Add(new DicomCFindResponse(request, refusal));
                        return new BufferedCFindResponses(responses);
                    }

                    var criteria = BuildLocalQueryCriteria(request.Dataset, request.Level);
                    var records = LocalDicomIndexStore.Instance.QueryAsync(criteria).GetAwaiter().GetResult();
                    foreach (var dataset in BuildQueryResponseDatasets(request.Dataset, request.Level, records))
                    {
                        responses.Add(new DicomCFindResponse(request, DicomStatus.Pending) { Dataset = dataset });
                    }

                    // With cloud query/retrieve discovery on, a study-level query lists the cloud's studies after the ones
                    // kept here; the query is what records each study's patients for a later C-MOVE/C-GET to materialize.
                    if (request.Level == DicomQueryRetrieveLevel.Study && ConfigService.IsCloudQueryRetrieveDiscoveryEnabled())
                    {
                        var localStudies = new HashSet<string>((records ?? Array.Empty<LocalDicomIndexRecord>())
                            .Select(r => r.StudyInstanceUid).Where(uid => !string.IsNullOrWhiteSpace(uid)), StringComparer.OrdinalIgnoreCase);
                        int room = criteria.MaxResults - localStudies.Count;
                        var cloudStudies = room <= 0 ? Array.Empty<LocalDicomQueryResult>()
                            : CloudDicomQueryService.Instance.QueryStudiesAsync(criteria, localStudies, room).GetAwaiter().GetResult();
                        foreach (var dataset in BuildCloudStudyResponseDatasets(request.Dataset, cloudStudies))
                        {
                            responses.Add(new DicomCFindResponse(request, DicomStatus.Pending) { Dataset = dataset });
                        }
                    }

                    responses.Add(new DicomCFindResponse(request, DicomStatus.Success));
                }
                catch (Exception ex)
                {
                    _ = App.AppendSupportDiagnosticAsync("DicomFind", "stage=c-find-error callingAe=" + QuoteForLog(Association?.CallingAE), ex);
                    responses.Clear();
                    responses.Add(new DicomCFindResponse(request, DicomStatus.QueryRetrieveUnableToProcess));
                }

                return new BufferedCFindResponses(responses);
            }

            /// <summary>C-GET: the matching locally kept instances are sent back on this association.</summary>
            public IAsyncEnumerable<DicomCGetResponse> OnCGetRequestAsync(DicomCGetRequest request)
            {
                if (TryRefuseQueryRetrievePeer("get", out var refusal, out _))
                {
                    return new BufferedCGetResponses(new[] { new DicomCGetResponse(request, refusal) });
                }

                var criteria = new LocalDicomRetrieveCriteria
                {
                    StudyInstanceUid = request.Dataset?.GetSingleValueOrDefault<string>(DicomTag.StudyInstanceUID, null),
                    SeriesInstanceUid = request.Dataset?.GetSingleValueOrDefault<string>(DicomTag.SeriesInstanceUID, null),
                    SopInstanceUid = request.Dataset?.GetSingleValueOrDefault<string>(DicomTag.SOPInstanceUID, null)
                }.Normalize();
                if (criteria.StudyInstanceUid == null && criteria.SeriesInstanceUid == null && criteria.SopInstanceUid == null)
                {
                    return new BufferedCGetResponses(new[] { new DicomCGetResponse(request, DicomStatus.QueryRetrieveIdentifierDoesNotMatchSOPClass) });
                }

                IReadOnlyList<LocalDicomRetrieveInstance> instances;
                try
                {
                    instances = LocalDicomRetrieveService.Instance.ResolveAsync(criteria).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _ = App.AppendSupportDiagnosticAsync("DicomRetrieve", "stage=c-get-resolve-error", ex);
                    return new BufferedCGetResponses(new[] { new DicomCGetResponse(request, DicomStatus.QueryRetrieveUnableToPerformSuboperations) });
                }

                var responses = new List<DicomCGetResponse>();
                int completed = 0, failures = 0, warnings = 0, total = instances.Count;
                foreach (var instance in instances)
                {
                    var response = SendRetrieveSubOperation(instance, out var failureDetail);
                    if (IsSuccessfulStoreResponse(response)) completed++;
                    else if (IsWarningStoreResponse(response)) warnings++;
                    else failures++;

                    _ = App.AppendSupportDiagnosticAsync("DicomRetrieve", "stage=c-get-suboperation " + BuildRetrieveSubOperationDetail(instance, response, failureDetail));
                    responses.Add(new DicomCGetResponse(request, DicomStatus.Pending)
                    {
                        Remaining = Math.Max(0, total - completed - failures - warnings),
                        Completed = completed,
                        Failures = failures,
                        Warnings = warnings
                    });
                }

                var finalStatus = total == 0
                    ? DicomStatus.Success
                    : failures == 0 && warnings == 0 ? DicomStatus.Success : DicomStatus.QueryRetrieveSubOpsOneOrMoreFailures;
                responses.Add(new DicomCGetResponse(request, finalStatus) { Remaining = 0, Completed = completed, Failures = failures, Warnings = warnings });
                return new BufferedCGetResponses(responses);
            }

            /// <summary>
            /// Query/retrieve is served to registered peers only when one of them asks for an allow-list: a caller whose
            /// AE is not registered is then refused.
            /// </summary>
            private bool TryRefuseQueryRetrievePeer(string operation, out DicomStatus status, out string requestorAe)
            {
                requestorAe = LORVIDEX.Core.Identity.AeTitle.Normalize(Association?.CallingAE);
                status = DicomStatus.Success;
                var registered = ConfigService.GetRegisteredDicomRemoteApplicationEntities() ?? Array.Empty<Entities.DicomRemoteApplicationEntity>();
                bool allowListRequired = registered.Any(entity => entity != null && entity.IsEnabled && entity.RequireAeAllowlist);
                if (!allowListRequired)
                {
                    return false;
                }

                string caller = requestorAe;
                bool known = registered.Any(entity => entity != null && entity.IsEnabled && LORVIDEX.Core.Identity.AeTitle.Equals(entity.AETitle, caller));
                if (known)
                {
                    return false;
                }

                status = DicomStatus.QueryRetrieveUnableToProcess;
                if (TryClaimRejectLogSlot("qr-refused|" + operation + "|" + (caller ?? "(none)").ToUpperInvariant(), out var suppressed))
                {
                    _ = App.AppendSupportDiagnosticAsync(
                        "DicomServer",
                        "stage=query-retrieve-refused operation=" + operation + " requestorAe=" + QuoteForLog(caller)
                        + " reason=ae-not-in-allowlist"
                        + (suppressed > 0 ? " suppressedSinceLastLine=" + suppressed.ToString(CultureInfo.InvariantCulture) : string.Empty));
                }

                return true;
            }

            /// <summary>A C-MOVE whose destination is the caller itself is sent back to the caller's registered address.</summary>
            private static bool TryResolveMoveBackToRegisteredCaller(
                string destinationAe,
                string requestorAe,
                ref Entities.DicomRemoteApplicationEntity moveDestination,
                ref string destinationSource)
            {
                if (string.IsNullOrWhiteSpace(destinationAe) || !LORVIDEX.Core.Identity.AeTitle.Equals(destinationAe, requestorAe))
                {
                    return false;
                }

                var registered = ConfigService.GetRegisteredDicomRemoteApplicationEntities() ?? Array.Empty<Entities.DicomRemoteApplicationEntity>();
                var caller = registered.FirstOrDefault(entity => entity != null
                    && !string.IsNullOrWhiteSpace(entity.Host)
                    && entity.Port > 0
                    && LORVIDEX.Core.Identity.AeTitle.Equals(entity.AETitle, requestorAe));
                if (caller == null)
                {
                    return false;
                }

                moveDestination = caller;
                destinationSource = "registered-caller";
                return true;
            }

            private static bool TryClaimRejectLogSlot(string key, out int suppressedBefore)
            {
                return sRejectLogThrottle.TryClaim(key, RejectLogWindow, out suppressedBefore);
            }

            private static string QuoteForLog(string value)
            {
                if (value == null)
                {
                    return "(none)";
                }

                var builder = new StringBuilder("\"");
                foreach (char c in value)
                {
                    if (c == '"' || c == '\\') builder.Append('\\').Append(c);
                    else if (c < 0x20 || c > 0x7E) builder.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                    else builder.Append(c);
                }

                return builder.Append('"').ToString();
            }
        }

        private static LocalDicomQueryCriteria BuildLocalQueryCriteria(DicomDataset identifier, DicomQueryRetrieveLevel level)
        {
            string Value(DicomTag tag)
            {
                string text = identifier?.GetSingleValueOrDefault<string>(tag, null);
                return string.IsNullOrWhiteSpace(text) || text.Trim() == "*" ? null : text.Trim();
            }

            return new LocalDicomQueryCriteria
            {
                Level = level == DicomQueryRetrieveLevel.Image ? LocalDicomQueryLevel.Image
                    : level == DicomQueryRetrieveLevel.Series ? LocalDicomQueryLevel.Series
                    : LocalDicomQueryLevel.Study,
                PatientId = Value(DicomTag.PatientID),
                PatientName = Value(DicomTag.PatientName),
                StudyInstanceUid = Value(DicomTag.StudyInstanceUID),
                SeriesInstanceUid = Value(DicomTag.SeriesInstanceUID),
                SopInstanceUid = Value(DicomTag.SOPInstanceUID),
                Modality = Value(DicomTag.Modality),
                StudyDate = Value(DicomTag.StudyDate),
                MaxResults = 1000
            };
        }

        /// <summary>One study-level response dataset per study found in the cloud.</summary>
        private static IEnumerable<DicomDataset> BuildCloudStudyResponseDatasets(DicomDataset identifier, IReadOnlyList<LocalDicomQueryResult> studies)
        {
            foreach (var study in (studies ?? Array.Empty<LocalDicomQueryResult>()).Where(s => !string.IsNullOrWhiteSpace(s?.StudyInstanceUid)))
            {
                var dataset = new DicomDataset();
                dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, "STUDY");
                dataset.AddOrUpdate(DicomTag.PatientID, study.PatientId ?? string.Empty);
                dataset.AddOrUpdate(DicomTag.PatientName, study.PatientName ?? string.Empty);
                dataset.AddOrUpdate(DicomTag.StudyInstanceUID, study.StudyInstanceUid);
                dataset.AddOrUpdate(DicomTag.StudyDate, study.StudyDate ?? string.Empty);
                if (study.MatchingInstanceCount.HasValue)
                {
                    dataset.AddOrUpdate(DicomTag.NumberOfStudyRelatedInstances, study.MatchingInstanceCount.Value.ToString(CultureInfo.InvariantCulture));
                }

                if (identifier != null && identifier.Contains(DicomTag.SpecificCharacterSet))
                {
                    dataset.AddOrUpdate(DicomTag.SpecificCharacterSet, identifier.GetSingleValueOrDefault<string>(DicomTag.SpecificCharacterSet, "ISO_IR 192"));
                }

                yield return dataset;
            }
        }

        /// <summary>One response dataset per study, series or instance, with the keys the identifier asked for.</summary>
        private static IEnumerable<DicomDataset> BuildQueryResponseDatasets(DicomDataset identifier, DicomQueryRetrieveLevel level, IReadOnlyList<LocalDicomIndexRecord> records)
        {
            Func<LocalDicomIndexRecord, string> key = level == DicomQueryRetrieveLevel.Image ? r => r.SopInstanceUid
                : level == DicomQueryRetrieveLevel.Series ? r => r.SeriesInstanceUid
                : level == DicomQueryRetrieveLevel.Patient ? r => r.PatientId
                : (r => r.StudyInstanceUid);
            foreach (var group in (records ?? Array.Empty<LocalDicomIndexRecord>()).Where(r => !string.IsNullOrWhiteSpace(key(r))).GroupBy(key, StringComparer.Ordinal))
            {
                var first = group.First();
                var dataset = new DicomDataset();
                dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, level.ToString().ToUpperInvariant());
                dataset.AddOrUpdate(DicomTag.PatientID, first.PatientId ?? string.Empty);
                dataset.AddOrUpdate(DicomTag.PatientName, first.PatientName ?? string.Empty);
                if (level != DicomQueryRetrieveLevel.Patient)
                {
                    dataset.AddOrUpdate(DicomTag.StudyInstanceUID, first.StudyInstanceUid ?? string.Empty);
                    dataset.AddOrUpdate(DicomTag.StudyDate, first.StudyDate ?? string.Empty);
                }

                if (level == DicomQueryRetrieveLevel.Series || level == DicomQueryRetrieveLevel.Image)
                {
                    dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, first.SeriesInstanceUid ?? string.Empty);
                    dataset.AddOrUpdate(DicomTag.Modality, first.Modality ?? string.Empty);
                }

                if (level == DicomQueryRetrieveLevel.Image)
                {
                    dataset.AddOrUpdate(DicomTag.SOPInstanceUID, first.SopInstanceUid ?? string.Empty);
                    dataset.AddOrUpdate(DicomTag.SOPClassUID, first.SopClassUid ?? string.Empty);
                    if (first.InstanceNumber.HasValue)
                    {
                        dataset.AddOrUpdate(DicomTag.InstanceNumber, first.InstanceNumber.Value.ToString(CultureInfo.InvariantCulture));
                    }
                }
                else if (level == DicomQueryRetrieveLevel.Study)
                {
                    dataset.AddOrUpdate(DicomTag.ModalitiesInStudy, string.Join("\\", group.Select(r => r.Modality).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct()));
                    dataset.AddOrUpdate(DicomTag.NumberOfStudyRelatedInstances, group.Count().ToString(CultureInfo.InvariantCulture));
                }

                if (identifier != null && identifier.Contains(DicomTag.SpecificCharacterSet))
                {
                    dataset.AddOrUpdate(DicomTag.SpecificCharacterSet, identifier.GetSingleValueOrDefault<string>(DicomTag.SpecificCharacterSet, "ISO_IR 192"));
                }

                yield return dataset;
            }
        }
    }
}
