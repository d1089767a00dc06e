/*
 * Answers DICOM C-MOVE requests for locally held instances. The request is checked and turned into
 * retrieve criteria, and a destination is resolved from configuration or from the registered
 * caller. The matching local files are then sent as C-STORE requests over one client association,
 * and each store response is tallied into pending responses and a final status. Every stage writes
 * a support diagnostic and blocks on it, so the whole response list is built before it is returned
 * and then replayed by a buffered async enumerable. Helpers classify store responses, send C-GET
 * sub-operations, list accepted transfer syntaxes and log sanitised SOP instance UIDs, with
 * throttling shared across associations.
 */
using CSJ2K;
using CSJ2K.j2k.codestream.reader;
using CSJ2K.j2k.decoder;
using CSJ2K.j2k.image.input;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using FellowOakDicom.IO;
using FellowOakDicom.IO.Buffer;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace AlbeRo.Classes
{
    public partial class DicomReceiver
    {
        private partial class CStoreSCP : DicomService, IDicomCStoreProvider, IDicomCEchoProvider, IDicomNServiceProvider, IDicomCFindProvider, IDicomCGetProvider, IDicomCMoveProvider
        {
            /// <summary>
            /// Every exit path returns a BufferedCMoveResponses over a list that is already
            /// complete. Because each diagnostic is awaited with GetAwaiter().GetResult(), the log
            /// lines appear in the same order as the stages that produce them.
            /// </summary>
            public IAsyncEnumerable<DicomCMoveResponse> OnCMoveRequestAsync(DicomCMoveRequest request)
            {
                // A refused peer gets one response carrying the status chosen by the refusal
                // helper, before the request is parsed at all.
                if (TryRefuseQueryRetrievePeer("move", out var moveStatus, out var moveRequestorAe))
                {
                    return new BufferedCMoveResponses(new[] { new DicomCMoveResponse(request, moveStatus) });
                }
                // The null-conditional reads let the invalid-request diagnostic be written even
                // when the request or its dataset is null.
                var requestedKeys = DicomReceiver.BuildRequestedKeyList(request?.Dataset);
                var destinationAe = request?.DestinationAE;
                // A parse failure ends with QueryRetrieveUnableToProcess. The destination source
                // is logged as "not-attempted" because no destination lookup has run yet.
                if (!DicomReceiver.TryBuildLocalRetrieveCriteria(request, out var criteria, out var parseDetail))
                {
                    App.AppendSupportDiagnosticAsync(
                        "DicomMove",
                        DicomReceiver.BuildMoveDiagnosticMessage(
                            "invalid-request",
                            keys: requestedKeys,
                            destinationAe: destinationAe,
                            destinationSource: "not-attempted",
                            resolveDetail: parseDetail)).GetAwaiter().GetResult();
                    return new BufferedCMoveResponses(new[] { new DicomCMoveResponse(request, DicomStatus.QueryRetrieveUnableToProcess) });
                }

                // The destination is looked up in two stages. The configured table is tried first,
                // then a move back to the registered caller. moveDestination and destinationSource
                // are passed by ref, so the fallback can overwrite what the first lookup left.
                // Only when both fail is MoveDestinationUnknown returned, and the last
                // destinationSource is logged as the resolve detail.
                if (!DicomReceiver.TryResolveConfiguredMoveDestination(destinationAe, out var moveDestination, out var destinationSource))
                {
                    if (!TryResolveMoveBackToRegisteredCaller(
                            destinationAe,
                            moveRequestorAe,
                            ref moveDestination,
                            ref destinationSource))
                    {
                        App.AppendSupportDiagnosticAsync(
                            "DicomMove",
                            DicomReceiver.BuildMoveDiagnosticMessage(
                                "destination-rejected",
                                criteria,
                                requestedKeys,
                                destinationAe,
                                null,
                                destinationSource,
                                resolveDetail: destinationSource)).GetAwaiter().GetResult();
                        return new BufferedCMoveResponses(new[] { new DicomCMoveResponse(request, DicomStatus.QueryRetrieveMoveDestinationUnknown) });
                    }
                }

                // The "request" stage is logged only after a destination has been accepted.
                App.AppendSupportDiagnosticAsync(
                    "DicomMove",
                    DicomReceiver.BuildMoveDiagnosticMessage(
                        "request",
                        criteria,
                        requestedKeys,
                        destinationAe,
                        moveDestination,
                        destinationSource)).GetAwaiter().GetResult();

                IReadOnlyList<LocalDicomRetrieveInstance> instances;
                // An exception from resolving becomes a single
                // QueryRetrieveUnableToPerformSuboperations response instead of leaving the
                // handler.
                try
                {
                    instances = LocalDicomRetrieveService.Instance.ResolveAsync(criteria).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    App.AppendSupportDiagnosticAsync(
                        "DicomMove",
                        DicomReceiver.BuildMoveDiagnosticMessage(
                            "error",
                            criteria,
                            requestedKeys,
                            destinationAe,
                            moveDestination,
                            destinationSource,
                            resolveDetail: "resolve-exception"),
                        ex).GetAwaiter().GetResult();
                    return new BufferedCMoveResponses(new[] { new DicomCMoveResponse(request, DicomStatus.QueryRetrieveUnableToPerformSuboperations) });
                }

                // totalMatches counts every list entry, including null entries and instances whose
                // file is missing, so those entries also appear in the Remaining arithmetic below.
                var totalMatches = instances.Count;
                App.AppendSupportDiagnosticAsync(
                    "DicomMove",
                    DicomReceiver.BuildMoveDiagnosticMessage(
                        "resolved",
                        criteria,
                        requestedKeys,
                        destinationAe,
                        moveDestination,
                        destinationSource,
                        totalMatches,
                        resolveDetail: DicomReceiver.BuildRetrieveInstanceSourceSummary(instances))).GetAwaiter().GetResult();

                // No matches is reported as QueryRetrieveUnableToPerformSuboperations with all
                // counters at zero, not as Success. The detail records whether cloud
                // materialization was enabled, so the log shows which sources could have supplied
                // instances.
                if (totalMatches == 0)
                {
                    var emptyMoveDetail = ConfigService.IsCloudQueryRetrieveMaterializationEnabled()
                        ? "no-retained-local-or-cloud-materialized-instances"
                        : "no-local-retained-instances";
                    App.AppendSupportDiagnosticAsync(
                        "DicomMove",
                        DicomReceiver.BuildMoveDiagnosticMessage(
                            "completed",
                            criteria,
                            requestedKeys,
                            destinationAe,
                            moveDestination,
                            destinationSource,
                            0,
                            0,
                            0,
                            0,
                            emptyMoveDetail)).GetAwaiter().GetResult();
                    return new BufferedCMoveResponses(new[]
                    {
                        new DicomCMoveResponse(request, DicomStatus.QueryRetrieveUnableToPerformSuboperations)
                        {
                            Remaining = 0,
                            Completed = 0,
                            Failures = 0,
                            Warnings = 0
                        }
                    });
                }

                // attempts receives one entry per resolved instance, including those that fail
                // before sending, so each match later yields exactly one pending response and one
                // count. storeRequests holds only the instances whose file exists.
                var attempts = new List<MoveSubOperationResult>();
                var storeRequests = new List<DicomCStoreRequest>();
                foreach (var instance in instances)
                {
                    var attempt = new MoveSubOperationResult
                    {
                        Instance = instance
                    };
                    attempts.Add(attempt);

                    if (instance == null)
                    {
                        attempt.FailureDetail = "missing-instance";
                        continue;
                    }

                    // Absence of a local retained file means the instance is not ready to be moved.
                    if (string.IsNullOrWhiteSpace(instance.FilePath) || !File.Exists(instance.FilePath))
                    {
                        attempt.FailureDetail = "missing-retrieve-file";
                        continue;
                    }

                    // The callback captures this iteration's attempt, so each response is stored
                    // against its own instance. A null response is marked as
                    // store-response-missing.
                    var storeRequest = new DicomCStoreRequest(instance.FilePath)
                    {
                        OnResponseReceived = (_, storeResponse) =>
                        {
                            attempt.Response = storeResponse;
                            if (storeResponse == null)
                            {
                                attempt.FailureDetail = "store-response-missing";
                            }
                        }
                    };
                    storeRequests.Add(storeRequest);
                }

                Exception batchSendEx = null;
                string batchSendFailureDetail = null;
                // All sendable files go over one association to the move destination. When nothing
                // is sendable, no connection is opened and every attempt already has a failure
                // detail.
                if (storeRequests.Count > 0)
                {
                    try
                    {
                        var local = ConfigService.dicomSettings;
                        // The calling AE falls back to "STORESCP" when no AE title is configured.
                        // The called AE is the destination's own title.
                        var localAe = string.IsNullOrWhiteSpace(local?.AETitle) ? "STORESCP" : local.AETitle;
                        var destinationClient = DicomClientFactory.Create(
                            moveDestination.Host,
                            moveDestination.Port,
                            moveDestination.UseTls,
                            localAe,
                            moveDestination.AETitle);
                        destinationClient.AddRequestsAsync(storeRequests).GetAwaiter().GetResult();
                        destinationClient.SendAsync().GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        batchSendEx = ex;
                        batchSendFailureDetail = "move-send-exception";
                    }
                }

                var responses = new List<DicomCMoveResponse>();
                var completed = 0;
                var failures = 0;
                var warnings = 0;
                foreach (var attempt in attempts)
                {
                    // An attempt with neither a response nor a pre-send failure gets the batch
                    // exception detail if there was one, otherwise store-response-missing.
                    if (attempt.Response == null && string.IsNullOrWhiteSpace(attempt.FailureDetail))
                    {
                        attempt.FailureDetail = string.IsNullOrWhiteSpace(batchSendFailureDetail)
                            ? "store-response-missing"
                            : batchSendFailureDetail;
                    }

                    // Classification: Success counts as completed, any status whose state is
                    // Warning counts as warnings, and everything else, including a null response,
                    // counts as failures.
                    if (IsSuccessfulStoreResponse(attempt.Response))
                    {
                        completed++;
                    }
                    else if (IsWarningStoreResponse(attempt.Response))
                    {
                        warnings++;
                    }
                    else
                    {
                        failures++;
                    }

                    // Remaining counts the attempts not yet tallied. With 5 matches, after the
                    // second attempt with 1 completed and 1 failure, Remaining is 5 − 1 − 1 − 0 =
                    // 3. Math.Max keeps it from going below zero.
                    var remaining = Math.Max(0, totalMatches - completed - failures - warnings);
                    App.AppendSupportDiagnosticAsync(
                        "DicomMove",
                        DicomReceiver.BuildMoveDiagnosticMessage(
                            "suboperation",
                            criteria,
                            requestedKeys,
                            destinationAe,
                            moveDestination,
                            destinationSource,
                            totalMatches,
                            completed,
                            failures,
                            warnings,
                            BuildRetrieveSubOperationDetail(
                                attempt.Instance,
                                attempt.Response,
                                attempt.FailureDetail))).GetAwaiter().GetResult();
                    // One Pending response is added per attempt, in instance order. All of them
                    // are built after the batch send has finished, so they report results and do
                    // not track live progress.
                    responses.Add(new DicomCMoveResponse(request, DicomStatus.Pending)
                    {
                        Remaining = remaining,
                        Completed = completed,
                        Failures = failures,
                        Warnings = warnings
                    });
                }

                // The send error is logged once, after tallying, so its counters carry the final
                // values.
                if (batchSendEx != null)
                {
                    App.AppendSupportDiagnosticAsync(
                        "DicomMove",
                        DicomReceiver.BuildMoveDiagnosticMessage(
                            "send-error",
                            criteria,
                            requestedKeys,
                            destinationAe,
                            moveDestination,
                            destinationSource,
                            totalMatches,
                            completed,
                            failures,
                            warnings,
                            batchSendFailureDetail),
                        batchSendEx).GetAwaiter().GetResult();
                }

                DicomStatus finalStatus;
                // With a batch exception, no completions or warnings, and at least one failure,
                // the status is UnableToPerformSuboperations. With no failures and no warnings, it
                // is Success. Any other mix is OneOrMoreFailures. For example, 3 matches giving 2
                // successes and 1 warning yield OneOrMoreFailures, and so does an all-failed batch
                // that raised no exception.
                if (batchSendEx != null && completed == 0 && warnings == 0 && failures > 0)
                {
                    finalStatus = DicomStatus.QueryRetrieveUnableToPerformSuboperations;
                }
                else if (failures == 0 && warnings == 0)
                {
                    finalStatus = DicomStatus.Success;
                }
                else
                {
                    finalStatus = DicomStatus.QueryRetrieveSubOpsOneOrMoreFailures;
                }

                App.AppendSupportDiagnosticAsync(
                    "DicomMove",
                    DicomReceiver.BuildMoveDiagnosticMessage(
                        "completed",
                        criteria,
                        requestedKeys,
                        destinationAe,
                        moveDestination,
                        destinationSource,
                        totalMatches,
                        completed,
                        failures,
                        warnings,
                        finalStatus.ToString())).GetAwaiter().GetResult();

                // The closing response always reports Remaining as 0 and carries the final
                // counters.
                responses.Add(new DicomCMoveResponse(request, finalStatus)
                {
                    Remaining = 0,
                    Completed = completed,
                    Failures = failures,
                    Warnings = warnings
                });
                return new BufferedCMoveResponses(responses);
            }

            /// <summary>
            /// A null response counts as not successful. Only a status equal to DicomStatus.Success
            /// qualifies.
            /// </summary>
            private static bool IsSuccessfulStoreResponse(DicomCStoreResponse response)
            {
                return response != null && response.Status == DicomStatus.Success;
            }

            /// <summary>
            /// Matching on the Warning state category, not on one code, makes any warning status
            /// count.
            /// </summary>
            private static bool IsWarningStoreResponse(DicomCStoreResponse response)
            {
                return response != null
                    && response.Status != null
                    && response.Status.State == DicomState.Warning;
            }

            /// <summary>
            /// Produces a single space-separated key=value line. A non-blank failureDetail takes
            /// precedence over the response status. Missing values become "(unknown)" for the UID
            /// and "unknown" for the other fields, and source and availability are trimmed.
            /// </summary>
            private static string BuildRetrieveSubOperationDetail(LocalDicomRetrieveInstance instance, DicomCStoreResponse response, string failureDetail)
            {
                var sopInstanceUid = instance?.SopInstanceUid ?? "(unknown)";
                var source = string.IsNullOrWhiteSpace(instance?.ResultSource)
                    ? "unknown"
                    : instance.ResultSource.Trim();
                var availability = string.IsNullOrWhiteSpace(instance?.RetrieveAvailability)
                    ? "unknown"
                    : instance.RetrieveAvailability.Trim();
                var status = !string.IsNullOrWhiteSpace(failureDetail)
                    ? failureDetail
                    : response?.Status?.ToString() ?? "unknown";

                return $"sopInstanceUid={sopInstanceUid} source={source} availability={availability} status={status}";
            }

            /// <summary>
            /// Synchronous C-GET sub-operation wrapper. On every failure path it returns null with
            /// failureDetail set, so callers can rely on the pair. A null response without an
            /// exception is reported as store-response-timeout. Exceptions are logged under
            /// "DicomRetrieve" and not rethrown.
            /// </summary>
            private DicomCStoreResponse SendRetrieveSubOperation(LocalDicomRetrieveInstance instance, out string failureDetail)
            {
                failureDetail = null;
                if (instance == null)
                {
                    failureDetail = "missing-instance";
                    return null;
                }

                // C-GET retrieval returns only locally materialized objects.
                if (string.IsNullOrWhiteSpace(instance.FilePath) || !File.Exists(instance.FilePath))
                {
                    failureDetail = "missing-retrieve-file";
                    return null;
                }

                try
                {
                    var response = SendRetrieveInstanceAsync(this, instance).GetAwaiter().GetResult();
                    if (response == null)
                    {
                        failureDetail = "store-response-timeout";
                    }
                    return response;
                }
                catch (Exception ex)
                {
                    App.AppendSupportDiagnosticAsync(
                        "DicomRetrieve",
                        "stage=suboperation-error detail=exception",
                        ex).GetAwaiter().GetResult();

                    failureDetail = "suboperation-exception";
                    return null;
                }
            }

            /// <summary>
            /// Sends the instance file as a C-STORE to "localhost" on the configured port without
            /// TLS, using the local AE title as both calling and called AE. If PortNumber does not
            /// parse as an integer, port 4000 is used.
            /// </summary>
            private async Task<DicomCStoreResponse> SendRetrieveSubOperationAsync(LocalDicomRetrieveInstance instance)
            {
                var local = ConfigService.dicomSettings;
                int portNumber = int.TryParse(local.PortNumber, out var parsedPort) ? parsedPort : 4000;
                var request = new DicomCStoreRequest(instance.FilePath);
                DicomCStoreResponse response = null;

                // The response is captured by the callback. Whatever it holds once SendAsync
                // completes is returned, which is null if no response arrived.
                request.OnResponseReceived += (_, storeResponse) =>
                {
                    response = storeResponse;
                };

                var client = DicomClientFactory.Create(
                    "localhost",
                    portNumber,
                    false,
                    local.AETitle,
                    local.AETitle);

                await client.AddRequestAsync(request);
                await client.SendAsync().ConfigureAwait(false);
                return response;
            }

            /// <summary>
            /// Only the three uncompressed transfer syntaxes, explicit little and big endian and
            /// implicit little endian.
            /// </summary>
            private static readonly DicomTransferSyntax[] AcceptedTransferSyntaxes = new[]
            {
                DicomTransferSyntax.ExplicitVRLittleEndian,
                DicomTransferSyntax.ExplicitVRBigEndian,
                DicomTransferSyntax.ImplicitVRLittleEndian
            };

            /// <summary>
            /// Extends the uncompressed set with deflated, JPEG (including retired processes),
            /// JPEG-LS, JPEG 2000, RLE, JPIP, MPEG-2, H.264 and HEVC syntaxes.
            /// </summary>
            private static readonly DicomTransferSyntax[] AcceptedImageTransferSyntaxes = new[]
            {
                DicomTransferSyntax.ExplicitVRLittleEndian,
                DicomTransferSyntax.ExplicitVRBigEndian,
                DicomTransferSyntax.ImplicitVRLittleEndian,
                DicomTransferSyntax.DeflatedExplicitVRLittleEndian,
                DicomTransferSyntax.JPEGLSLossless,
                DicomTransferSyntax.JPEG2000Lossless,
                DicomTransferSyntax.JPEGProcess14SV1,
                DicomTransferSyntax.JPEGProcess14,
                DicomTransferSyntax.RLELossless,
                DicomTransferSyntax.JPEGLSNearLossless,
                DicomTransferSyntax.JPEG2000Lossy,
                DicomTransferSyntax.JPEGProcess1,
                DicomTransferSyntax.JPEGProcess2_4,
                DicomTransferSyntax.JPEGProcess3_5Retired,
                DicomTransferSyntax.JPEGProcess6_8Retired,
                DicomTransferSyntax.JPEGProcess7_9Retired,
                DicomTransferSyntax.JPEGProcess10_12Retired,
                DicomTransferSyntax.JPEGProcess11_13Retired,
                DicomTransferSyntax.JPEGProcess15Retired,
                DicomTransferSyntax.JPEGProcess16_18Retired,
                DicomTransferSyntax.JPEGProcess17_19Retired,
                DicomTransferSyntax.JPEGProcess20_22Retired,
                DicomTransferSyntax.JPEGProcess21_23Retired,
                DicomTransferSyntax.JPEGProcess24_26Retired,
                DicomTransferSyntax.JPEGProcess25_27Retired,
                DicomTransferSyntax.JPEGProcess28Retired,
                DicomTransferSyntax.JPEGProcess29Retired,
                DicomTransferSyntax.JPEG2000Part2MultiComponentLosslessOnly,
                DicomTransferSyntax.JPEG2000Part2MultiComponent,
                DicomTransferSyntax.JPIPReferenced,
                DicomTransferSyntax.JPIPReferencedDeflate,
                DicomTransferSyntax.MPEG2,
                DicomTransferSyntax.MPEG2MainProfileHighLevel,
                DicomTransferSyntax.MPEG4AVCH264HighProfileLevel41,
                DicomTransferSyntax.MPEG4AVCH264BDCompatibleHighProfileLevel41,
                DicomTransferSyntax.MPEG4AVCH264HighProfileLevel42For2DVideo,
                DicomTransferSyntax.MPEG4AVCH264HighProfileLevel42For3DVideo,
                DicomTransferSyntax.MPEG4AVCH264StereoHighProfileLevel42,
                DicomTransferSyntax.HEVCH265MainProfileLevel51,
                DicomTransferSyntax.HEVCH265Main10ProfileLevel51,
            };

            /// <summary>
            /// These fields are static, so they are shared by every association this service type
            /// handles.
            /// </summary>
            private static readonly LORVIDEX.Core.Identity.LogSlotThrottle sRejectLogThrottle = new LORVIDEX.Core.Identity.LogSlotThrottle();
            /// <summary>
            /// Guards sLocalAddressesReadUtc, which starts at DateTime.MinValue.
            /// </summary>
            private static readonly object sLocalAddressesLock = new object();
            private static DateTime sLocalAddressesReadUtc = DateTime.MinValue;

            /// <summary>
            /// Mutable record per resolved instance. The store callback writes Response, and both
            /// the send loop and the tally loop write FailureDetail.
            /// </summary>
            private sealed class MoveSubOperationResult
            {
                public LocalDicomRetrieveInstance Instance { get; set; }
                public DicomCStoreResponse Response { get; set; }
                public string FailureDetail { get; set; }
            }

            /// <summary>
            /// Replays a fixed list of C-FIND responses. GetAsyncEnumerator returns a new object
            /// over the same list with its index at −1, so each enumeration starts from the
            /// beginning independently. A null list is treated as empty, and the cancellation token
            /// is ignored.
            /// </summary>
            private sealed class BufferedCFindResponses : IAsyncEnumerable<DicomCFindResponse>, IAsyncEnumerator<DicomCFindResponse>
            {
                private readonly IReadOnlyList<DicomCFindResponse> _responses;
                private int _index;

                public BufferedCFindResponses(IReadOnlyList<DicomCFindResponse> responses)
                {
                    _responses = responses ?? Array.Empty<DicomCFindResponse>();
                    _index = -1;
                }

                public DicomCFindResponse Current { get; private set; }

                public IAsyncEnumerator<DicomCFindResponse> GetAsyncEnumerator(CancellationToken cancellationToken)
                {
                    return new BufferedCFindResponses(_responses);
                }

                public ValueTask DisposeAsync()
                {
                    return default;
                }

                public ValueTask<bool> MoveNextAsync()
                {
                    // Completes synchronously. Past the end, Current is set to null and false is
                    // returned, and later calls keep returning false.
                    _index++;
                    if (_index >= _responses.Count)
                    {
                        Current = null;
                        return new ValueTask<bool>(false);
                    }

                    Current = _responses[_index];
                    return new ValueTask<bool>(true);
                }
            }

            /// <summary>
            /// Same replay pattern as the C-FIND variant, for C-GET responses.
            /// </summary>
            private sealed class BufferedCGetResponses : IAsyncEnumerable<DicomCGetResponse>, IAsyncEnumerator<DicomCGetResponse>
            {
                private readonly IReadOnlyList<DicomCGetResponse> _responses;
                private int _index;

                public BufferedCGetResponses(IReadOnlyList<DicomCGetResponse> responses)
                {
                    _responses = responses ?? Array.Empty<DicomCGetResponse>();
                    _index = -1;
                }

                public DicomCGetResponse Current { get; private set; }

                public IAsyncEnumerator<DicomCGetResponse> GetAsyncEnumerator(CancellationToken cancellationToken)
                {
                    return new BufferedCGetResponses(_responses);
                }

                public ValueTask DisposeAsync()
                {
                    return default;
                }

                public ValueTask<bool> MoveNextAsync()
                {
                    _index++;
                    if (_index >= _responses.Count)
                    {
                        Current = null;
                        return new ValueTask<bool>(false);
                    }

                    Current = _responses[_index];
                    return new ValueTask<bool>(true);
                }
            }

            /// <summary>
            /// Same replay pattern, for the C-MOVE responses built by OnCMoveRequestAsync.
            /// </summary>
            private sealed class BufferedCMoveResponses : IAsyncEnumerable<DicomCMoveResponse>, IAsyncEnumerator<DicomCMoveResponse>
            {
                private readonly IReadOnlyList<DicomCMoveResponse> _responses;
                private int _index;

                public BufferedCMoveResponses(IReadOnlyList<DicomCMoveResponse> responses)
                {
                    _responses = responses ?? Array.Empty<DicomCMoveResponse>();
                    _index = -1;
                }

                public DicomCMoveResponse Current { get; private set; }

                public IAsyncEnumerator<DicomCMoveResponse> GetAsyncEnumerator(CancellationToken cancellationToken)
                {
                    return new BufferedCMoveResponses(_responses);
                }

                public ValueTask DisposeAsync()
                {
                    return default;
                }

                public ValueTask<bool> MoveNextAsync()
                {
                    _index++;
                    if (_index >= _responses.Count)
                    {
                        Current = null;
                        return new ValueTask<bool>(false);
                    }

                    Current = _responses[_index];
                    return new ValueTask<bool>(true);
                }
            }

            /// <summary>
            /// Reports a SOP instance UID that was sanitised on receipt. The AE title is
            /// normalised, falling back to "(none)". The first bad character is shown as 0x
            /// followed by four hex digits, so 'é' (U+00E9) becomes 0x00E9. A missing UID counts as
            /// length 0.
            /// </summary>
            private async Task OnSopUidSanitised(string requestorAETitle, string wireSopInstanceUid, char? firstForeignChar, string segment)
            {
                var requestorAeNorm = LORVIDEX.Core.Identity.AeTitle.Normalize(requestorAETitle) ?? "(none)";
                var len = wireSopInstanceUid?.Length ?? 0;
                var firstBadDisplay = firstForeignChar.HasValue
                    ? "0x" + ((int)firstForeignChar.Value).ToString("X4")
                    : "(none; length only)";
                try
                {
                    // Yielding hands control back to the caller before any logging work runs.
                    await Task.Yield();
                    // The throttle key joins a fixed prefix with the upper-cased AE, so the log is
                    // throttled per requestor regardless of case. A line is written only when a
                    // slot is claimed, and it notes how many lines were suppressed since the last
                    // one.
                    if (TryClaimRejectLogSlot("sop-uid-sanitised|" + requestorAeNorm.ToUpperInvariant(), out var suppressedBefore))
                    {
                        await App.AppendSupportDiagnosticAsync(
                            "DicomReceive",
                            "stage=sop-uid-sanitised requestorAe=" + requestorAeNorm
                            + " wireSopInstanceUid=" + QuoteForLog(wireSopInstanceUid)
                            + " length=" + len.ToString(CultureInfo.InvariantCulture)
                            + " firstBadChar=" + firstBadDisplay
                            + " stagingSegment=" + segment
                            + (suppressedBefore > 0
                                ? " suppressedSinceLastLine=" + suppressedBefore.ToString(CultureInfo.InvariantCulture)
                                : string.Empty));
                    }
                }
                catch
                {
                    // Diagnostics must never change the staging rejection policy.
                }
                // Telemetry is sent on every call, unthrottled. It is wrapped in its own empty
                // catch so that a telemetry failure is discarded.
                try
                {
                    App.LogTelemetry(
                        "DicomSopUidSanitised",
                        null,
                        new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["requestorAe"] = requestorAeNorm,
                            ["length"] = len.ToString(CultureInfo.InvariantCulture),
                            ["firstBadChar"] = firstBadDisplay
                        });
                }
                catch
                {
                }
            }
        }
    }
}
