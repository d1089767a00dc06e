using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Newtonsoft.Json;

namespace AlbeRo.Classes
{
    /// <summary>This workstation's local-mode identity on the DICOM network.</summary>
    internal sealed class LocalModeService
    {
        /// <summary>This node's AE title as the DICOM settings hold it ("STORESCP" when none is set).</summary>
        public string GetLocalAETitle()
        {
            string aeTitle = ConfigService.GetLocalAETitle();
            return string.IsNullOrWhiteSpace(aeTitle) ? "STORESCP" : aeTitle.Trim();
        }
    }

    /// <summary>What a verification of a remote AE found: the C-ECHO, what the association accepted, and a minimal Study Root C-FIND.</summary>
    internal sealed class DicomVerificationResult
    {
        public bool Attempted { get; set; }
        public bool Succeeded { get; set; }
        public string Detail { get; set; }
        public string ObservedCapabilitiesAt { get; set; }
        public string MinimalReturnKeyObservation { get; set; }
        public List<string> AdditionalObservations { get; set; } = new List<string>();
        public IReadOnlyList<string> ObservedServices { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> ObservedQueryModels { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> ObservedCapabilities { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Verifies a remote AE: association and C-ECHO through the shared outbound service, then, when the source allows
    /// queries and accepted Study Root C-FIND, one minimal study query (today, one result) to see that it answers.
    /// </summary>
    internal sealed class DicomVerificationService
    {
        public async Task<DicomVerificationResult> VerifyStudyRootFindAsync(DicomRemoteApplicationEntity source, string localAETitle, string select)
        {
            var result = new DicomVerificationResult();
            RemoteDicomVerificationResponse echo = await RemoteDicomQueryRetrieveService.Instance.VerifyAsync(new RemoteDicomVerificationCriteria
            {
                Source = source,
                AuditSource = "ConnectionsDashboard.verify",
            }).ConfigureAwait(false);

            result.Attempted = echo?.Attempted == true;
            result.Succeeded = echo?.Succeeded == true && echo.VerificationSucceeded;
            result.ObservedCapabilitiesAt = result.Attempted ? DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture) : null;
            result.ObservedServices = echo?.ObservedServices ?? Array.Empty<string>();
            result.ObservedQueryModels = echo?.ObservedQueryModels ?? Array.Empty<string>();
            result.ObservedCapabilities = echo?.ObservedCapabilities ?? Array.Empty<string>();
            result.Detail = result.Succeeded
                ? source?.AETitle + " answered C-ECHO as " + localAETitle + "."
                : echo?.AssociationRejected == true
                    ? "The association was rejected: " + (echo.AssociationRejectionDetail ?? "no reason given") + "."
                    : echo?.FailureDetail ?? echo?.DiagnosticMessage ?? "C-ECHO did not answer.";

            if (result.Succeeded && echo.StudyRootCFindAccepted && (source?.AllowedServices?.Contains("remote-query") ?? false))
            {
                RemoteDicomStudyQueryResponse find = await RemoteDicomQueryRetrieveService.Instance.QueryStudiesAsync(new RemoteDicomStudyQueryCriteria
                {
                    SourceAETitle = source.AETitle,
                    AuditSource = "ConnectionsDashboard.verify-" + (select ?? "minimal").ToLowerInvariant(),
                    QueryModel = "study-root",
                    StudyDate = DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                    MaxResults = 1,
                }).ConfigureAwait(false);
                result.MinimalReturnKeyObservation = find?.Succeeded == true
                    ? "Study Root C-FIND answered (" + (find.Results?.Count ?? 0).ToString(CultureInfo.InvariantCulture) + " study today)"
                    : "Study Root C-FIND did not answer: " + (find?.FailureDetail ?? "no response");
                result.AdditionalObservations.Add(result.MinimalReturnKeyObservation);
            }
            else if (result.Succeeded && echo.StudyRootCFindAccepted == false)
            {
                result.AdditionalObservations.Add("The remote AE did not accept Study Root C-FIND; queries and pull rules will not work until it does.");
            }

            return result;
        }
    }

    /// <summary>A registered remote AE in the shape the online exchange and the C-ECHO probe take it.</summary>
    internal static class ExternalStorageAdaptor
    {
        public class RemoteApplicationEntity
        {
            public RemoteApplicationEntity(string friendlyName, string aeTitle, string host, int port, string profileId, bool isEnabled)
            {
                FriendlyName = friendlyName;
                AETitle = aeTitle;
                Host = host;
                Port = port;
                ProfileId = profileId;
                IsEnabled = isEnabled;
            }

            public string FriendlyName { get; }
            public string AETitle { get; }
            public string Host { get; }
            public int Port { get; }
            public string ProfileId { get; }
            public bool IsEnabled { get; }
        }

        public sealed class RemoteApplicationEntityExport : RemoteApplicationEntity
        {
            public RemoteApplicationEntityExport(string friendlyName, string aeTitle, string host, int port, string profileId, bool isEnabled)
                : base(friendlyName, aeTitle, host, port, profileId, isEnabled)
            {
            }
        }
    }

    /// <summary>What a C-ECHO probe of a remote AE came to.</summary>
    internal sealed class CEchoProbeResult
    {
        public bool Succeeded { get; set; }
        public string Error { get; set; }
        public long DurationMs { get; set; }
        public string Status { get; set; }
        public int HitsReceived { get; set; }
    }

    /// <summary>A C-ECHO of a registered remote AE, timed; the hits are the storage SOP classes its association accepted.</summary>
    internal sealed class CEchoProbe
    {
        private readonly string mCallingAETitle;

        public CEchoProbe(string callingAETitle)
        {
            mCallingAETitle = callingAETitle;
        }

        public async Task<CEchoProbeResult> ProbeAsync(ExternalStorageAdaptor.RemoteApplicationEntity target)
        {
            DicomRemoteApplicationEntity source = ConfigService.GetRegisteredDicomRemoteApplicationEntity(target?.AETitle);
            if (source == null)
            {
                return new CEchoProbeResult { Error = "No remote AE is registered as " + (target?.AETitle ?? "(none)") + "." };
            }

            Stopwatch watch = Stopwatch.StartNew();
            RemoteDicomVerificationResponse response = await RemoteDicomQueryRetrieveService.Instance.VerifyAsync(new RemoteDicomVerificationCriteria
            {
                Source = source,
                AuditSource = "ConnectionsDashboard.echo-" + (mCallingAETitle ?? "local"),
            }).ConfigureAwait(false);
            watch.Stop();
            return new CEchoProbeResult
            {
                Succeeded = response?.VerificationSucceeded == true,
                Error = response?.Attempted == true ? null : response?.FailureDetail ?? "The C-ECHO could not be sent.",
                DurationMs = watch.ElapsedMilliseconds,
                Status = response?.ResponseStatus ?? (response?.AssociationRejected == true ? "association rejected" : "no response"),
                HitsReceived = response?.AcceptedStoragePresentationContextCount ?? 0,
            };
        }
    }

    /// <summary>The kinds of query the app asks of a remote source.</summary>
    internal static class DicomQueryRetrieve
    {
        /// <summary>A worklist query: the scheduled procedure steps a modality is to perform.</summary>
        public const string ScheduledProcedureStepKind = "scheduled-procedure-step";
    }

    internal enum DicomQueryMode
    {
        Study,
        Worklist
    }

    /// <summary>One query the app asks of a remote source.</summary>
    internal sealed class DicomAppQueryRequest
    {
        public string Kind { get; set; }
        public string RequestSource { get; set; }
        public DicomQueryMode QueryMode { get; set; }
        public string Modality { get; set; }
        public int MaxResults { get; set; } = 25;
    }

    /// <summary>The source's answer to a query, counted: how many it looked at and matched, and whether the page was cut.</summary>
    internal sealed class DicomAppQuerySource
    {
        public string AETitle { get; set; }
        public int? Inspected { get; set; }
        public int? Matched { get; set; }
        public string TruncationState { get; set; }
    }

    internal sealed class DicomAppQueryResponse
    {
        public bool Succeeded { get; set; }
        public bool ProbeResponded { get; set; }
        public string Detail { get; set; }
        public DicomAppQuerySource Source { get; set; }
    }

    /// <summary>Asks a registered remote source a query (a worklist C-FIND, or a study C-FIND) through the shared outbound service.</summary>
    internal sealed class DicomRetrieveService
    {
        private readonly LocalModeService mLocalMode;

        public DicomRetrieveService(LocalModeService localMode)
        {
            mLocalMode = localMode ?? new LocalModeService();
        }

        public async Task<DicomAppQueryResponse> QueryAsync(DicomAppQueryRequest request, DicomRemoteApplicationEntity source)
        {
            int max = request?.MaxResults > 0 ? request.MaxResults : 25;
            string audit = "ConnectionsDashboard." + (request?.RequestSource ?? mLocalMode.GetLocalAETitle());
            if (request?.QueryMode == DicomQueryMode.Worklist)
            {
                RemoteDicomMwlQueryResponse mwl = await RemoteDicomQueryRetrieveService.Instance.QueryWorklistAsync(new RemoteDicomMwlQueryCriteria
                {
                    SourceAETitle = source?.AETitle,
                    AuditSource = audit,
                    Modality = request.Modality,
                    MaxResults = max,
                    OrderByScheduledStartBeforeLimit = true,
                }).ConfigureAwait(false);
                int count = mwl?.Results?.Count ?? 0;
                return new DicomAppQueryResponse
                {
                    Succeeded = mwl?.Succeeded == true,
                    ProbeResponded = mwl?.Attempted == true && (mwl.Succeeded || !string.IsNullOrWhiteSpace(mwl.ResponseStatus)),
                    Detail = mwl?.Succeeded == true ? count.ToString(CultureInfo.InvariantCulture) + " worklist row(s)" : mwl?.FailureDetail ?? mwl?.SourceResolutionDetail ?? "no response",
                    Source = new DicomAppQuerySource
                    {
                        AETitle = source?.AETitle,
                        Inspected = mwl?.Attempted == true ? count + (mwl.PendingResponseCount > count ? mwl.PendingResponseCount - count : 0) : null,
                        Matched = mwl?.Attempted == true ? count : null,
                        TruncationState = count >= max ? "truncated" : "complete",
                    },
                };
            }

            RemoteDicomStudyQueryResponse studies = await RemoteDicomQueryRetrieveService.Instance.QueryStudiesAsync(new RemoteDicomStudyQueryCriteria
            {
                SourceAETitle = source?.AETitle,
                AuditSource = audit,
                QueryModel = "study-root",
                Modality = request?.Modality,
                MaxResults = max,
            }).ConfigureAwait(false);
            int found = studies?.Results?.Count ?? 0;
            return new DicomAppQueryResponse
            {
                Succeeded = studies?.Succeeded == true,
                ProbeResponded = studies?.Attempted == true,
                Detail = studies?.Succeeded == true ? found.ToString(CultureInfo.InvariantCulture) + " study(ies)" : studies?.FailureDetail ?? "no response",
                Source = new DicomAppQuerySource
                {
                    AETitle = source?.AETitle,
                    Inspected = studies?.Attempted == true ? found : null,
                    Matched = studies?.Attempted == true ? found : null,
                    TruncationState = found >= max ? "truncated" : "complete",
                },
            };
        }
    }

    internal enum WrappedMwlProbeDispatchStatus
    {
        OnlineDisabled,
        EndpointNotConfigured,
        RuntimeResponded,
        RuntimeDidNotRespond,
        Failed
    }

    internal enum WrappedMwlPublishDispatchStatus
    {
        OnlineDisabled,
        EndpointNotConfigured,
        Published,
        ConfirmedWithoutPublish,
        Rejected,
        Failed
    }

    internal sealed class WrappedMwlProbeResult
    {
        public WrappedMwlProbeDispatchStatus Status { get; set; }
        public int? Inspected { get; set; }
        public int? Matched { get; set; }
        public string TruncationState { get; set; }
        public string Detail { get; set; }
    }

    internal sealed class WrappedMwlPublishResult
    {
        public WrappedMwlPublishDispatchStatus Status { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// The wrapped worklist exchange with a source's online endpoint (the address set up for that source): a probe asks
    /// whether the endpoint's runtime answers for this local exchange id, without sending any patient data.
    /// </summary>
    internal sealed class WrappedMwlProbeService
    {
        /// <summary>The id this workstation gives one exchange with a source: source AE, a nonce and the time.</summary>
        public static string BuildLocalExchangeId(string sourceAETitle, string nonce, DateTimeOffset at)
        {
            return "lorvidex-" + (sourceAETitle ?? "source").Trim().ToLowerInvariant() + "-"
                + at.UtcDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + (nonce ?? string.Empty);
        }

        public async Task<WrappedMwlProbeResult> RunDefaultClosedEnvelopeProbeAsync(
            ExternalStorageAdaptor.RemoteApplicationEntity source,
            bool onlineEnabled,
            bool onlinePublishEnabled,
            string endpoint,
            string localExchangeId,
            DateTimeOffset observedAtUtc)
        {
            if (!onlineEnabled)
            {
                return new WrappedMwlProbeResult { Status = WrappedMwlProbeDispatchStatus.OnlineDisabled, Detail = "Online resources are not available (sign in first)." };
            }

            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri address))
            {
                return new WrappedMwlProbeResult { Status = WrappedMwlProbeDispatchStatus.EndpointNotConfigured, Detail = "No online endpoint is set up for " + source?.AETitle + "." };
            }

            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                using (var request = new HttpRequestMessage(HttpMethod.Get, address))
                {
                    request.Headers.Add("X-Local-Exchange-Id", localExchangeId);
                    using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                    {
                        return new WrappedMwlProbeResult
                        {
                            Status = response.IsSuccessStatusCode ? WrappedMwlProbeDispatchStatus.RuntimeResponded : WrappedMwlProbeDispatchStatus.RuntimeDidNotRespond,
                            TruncationState = "not-inspected",
                            Detail = source?.AETitle + " endpoint answered HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture)
                                + " for exchange " + localExchangeId + " at " + observedAtUtc.ToString("o", CultureInfo.InvariantCulture) + ".",
                        };
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new WrappedMwlProbeResult { Status = WrappedMwlProbeDispatchStatus.Failed, Detail = "The endpoint did not answer: " + ex.Message };
            }
        }
    }

    /// <summary>Publishes the default bounded wrapped envelope to a source's online endpoint, or asks it to confirm the exchange without publishing.</summary>
    internal sealed class WrappedMwlPublishService
    {
        public Task<WrappedMwlPublishResult> PublishDefaultProbeAsync(
            ExternalStorageAdaptor.RemoteApplicationEntity source,
            bool onlineEnabled,
            bool onlinePublishEnabled,
            string endpoint,
            string localExchangeId,
            DateTimeOffset observedAtUtc)
        {
            return SendAsync(source, onlineEnabled && onlinePublishEnabled, endpoint, localExchangeId, observedAtUtc, publish: true);
        }

        public Task<WrappedMwlPublishResult> ConfirmDefaultProbeWithoutPublishAsync(
            ExternalStorageAdaptor.RemoteApplicationEntity source,
            bool onlineEnabled,
            bool onlinePublishEnabled,
            string endpoint,
            string localExchangeId,
            DateTimeOffset observedAtUtc)
        {
            return SendAsync(source, onlineEnabled, endpoint, localExchangeId, observedAtUtc, publish: false);
        }

        private static async Task<WrappedMwlPublishResult> SendAsync(
            ExternalStorageAdaptor.RemoteApplicationEntity source,
            bool allowed,
            string endpoint,
            string localExchangeId,
            DateTimeOffset observedAtUtc,
            bool publish)
        {
            if (!allowed)
            {
                return new WrappedMwlPublishResult { Status = WrappedMwlPublishDispatchStatus.OnlineDisabled, Detail = "Online resources are not available (sign in first)." };
            }

            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri address))
            {
                return new WrappedMwlPublishResult { Status = WrappedMwlPublishDispatchStatus.EndpointNotConfigured, Detail = "No online endpoint is set up for " + source?.AETitle + "." };
            }

            string envelope = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["kind"] = publish ? "wrapped-mwl-default-envelope" : "wrapped-mwl-confirm-without-publish",
                ["localExchangeId"] = localExchangeId,
                ["sourceAETitle"] = source?.AETitle,
                ["observedAtUtc"] = observedAtUtc.ToString("o", CultureInfo.InvariantCulture),
            });
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                using (var content = new StringContent(envelope, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await client.PostAsync(address, content).ConfigureAwait(false))
                {
                    return new WrappedMwlPublishResult
                    {
                        Status = !response.IsSuccessStatusCode
                            ? WrappedMwlPublishDispatchStatus.Rejected
                            : publish ? WrappedMwlPublishDispatchStatus.Published : WrappedMwlPublishDispatchStatus.ConfirmedWithoutPublish,
                        Detail = source?.AETitle + " endpoint answered HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + " for exchange " + localExchangeId + ".",
                    };
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new WrappedMwlPublishResult { Status = WrappedMwlPublishDispatchStatus.Failed, Detail = "The endpoint did not answer: " + ex.Message };
            }
        }
    }
}
