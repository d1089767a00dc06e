/*
 * Runs a DICOM listener on every IPv4 interface at the configured port, and the listener saves
 * each stored instance as a uniquely named .dcm file in the receive folder. The outer class owns
 * the server and reports counters. A single ListenerState is passed to the server as user state,
 * so every per-connection AgentStoreScp reads the same AE title, allowlist, limit and counters
 * through it. Each association request is screened in order: called AE, then the calling-AE
 * allowlist, then the concurrency limit. An accepted association takes one slot in the active
 * count, and that slot is returned once on release, abort or connection close. TryStart must run
 * before anything can be received, and Dispose stops the server and logs the final received count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Network;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Identity;
using LORVIDEX.Core.Ingest;

namespace LORVIDEX.Agent;

// Inbound DICOM receiver for the Agent: accepts C-STORE and C-ECHO associations addressed to its
// AE title and saves received instances into the receive folder.
internal sealed class AgentDicomListener : IDisposable
{
    /// <summary>
    /// Shared with every AgentStoreScp the server creates; the counters it holds are the values the
    /// public count properties report.
    /// </summary>
    private readonly ListenerState mState;
    /// <summary>
    /// Null before TryStart succeeds, after a failed start and after Dispose; TryStart, IsListening
    /// and Dispose all branch on it.
    /// </summary>
    private IDicomServer? mServer;

    public AgentDicomListener(
        int port,
        string aeTitle,
        string receiveFolderPath,
        FileDiagnosticsLog log,
        IEnumerable<string>? allowedCallingAETitles = null,
        bool requireCallingAeAllowlist = false,
        int maxConcurrentAssociations = 0,
        bool publishRetainedHandoffToAppLocalState = true)
    {
        Port = port;
        // A blank or whitespace AE title falls back to IA-AGENT, and any other title is trimmed,
        // so " STORE " becomes "STORE" before the called-AE comparison.
        mState = new ListenerState(
            string.IsNullOrWhiteSpace(aeTitle) ? "IA-AGENT" : aeTitle.Trim(),
            receiveFolderPath,
            log,
            allowedCallingAETitles,
            requireCallingAeAllowlist,
            maxConcurrentAssociations,
            publishRetainedHandoffToAppLocalState);
    }

    public int Port { get; }

    public string AeTitle => mState.AeTitle;

    public string ReceiveFolderPath => mState.ReceiveFolderPath;

    public int ReceivedCount => mState.ReceivedCount;

    public int EchoCount => mState.EchoCount;

    public int RejectedAssociationCount => mState.RejectedAssociationCount;

    public int ActiveAssociationCount => mState.ActiveAssociationCount;

    /// <summary>
    /// False before start, after Dispose, or when a server exists but reports it is not listening.
    /// </summary>
    public bool IsListening => mServer is not null && mServer.IsListening;

    /// <summary>
    /// A second call creates no new server and only reports whether the existing one is listening;
    /// true from a first call means the server was created.
    /// </summary>
    public bool TryStart()
    {
        if (mServer is not null)
        {
            return IsListening;
        }

        try
        {
            // Creating the folder here makes a bad or inaccessible path fail the start instead of
            // the first C-STORE.
            Directory.CreateDirectory(mState.ReceiveFolderPath);

            mServer = DicomServerFactory.Create<AgentStoreScp>(
                "0.0.0.0",
                Port,
                null,
                null,
                null,
                mState);

            // The log write is awaited synchronously, so TryStart returns only after the start
            // entry has been written.
            mState.Log.AppendAsync(
                "AgentDicom",
                $"stage=listener-started port={Port} aeTitle={mState.AeTitle}").GetAwaiter().GetResult();
            return true;
        }
        catch (Exception ex)
        {
            mState.Log.AppendAsync(
                "AgentDicom",
                $"stage=listener-start-failed port={Port}",
                ex).GetAwaiter().GetResult();
            // Any partly created server is disposed and cleared, so a later TryStart starts again
            // from nothing.
            mServer?.Dispose();
            mServer = null;
            return false;
        }
    }

    public string DescribeStats() =>
        $"dicom received={ReceivedCount} echoes={EchoCount} active={mState.ActiveAssociationCount} rejected={mState.RejectedAssociationCount}";

    /// <summary>
    /// A second call returns at once because mServer is already null.
    /// </summary>
    public void Dispose()
    {
        if (mServer is null)
        {
            return;
        }

        try
        {
            mServer.Dispose();
        }
        finally
        {
            // Clearing and logging in finally leaves the listener stopped and the stop entry
            // written even when the server's Dispose throws.
            mServer = null;
            mState.Log.AppendAsync(
                "AgentDicom",
                $"stage=listener-stopped port={Port} received={ReceivedCount}").GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Settings and counters shared by all connections; the counters change only through
    /// Interlocked and are read through Volatile, because each connection's service updates them.
    /// </summary>
    private sealed class ListenerState
    {
        private int mReceivedCount;
        private int mEchoCount;
        private int mActiveAssociationCount;
        private int mRejectedAssociationCount;

        public ListenerState(
            string aeTitle,
            string receiveFolderPath,
            FileDiagnosticsLog log,
            IEnumerable<string>? allowedCallingAETitles,
            bool requireCallingAeAllowlist,
            int maxConcurrentAssociations,
            bool publishRetainedHandoffToAppLocalState)
        {
            AeTitle = aeTitle;
            ReceiveFolderPath = receiveFolderPath;
            Log = log;
            // Blank entries are dropped, the rest are trimmed, and matching ignores case, so
            // "pacs" and " PACS " become one entry.
            AllowedCallingAETitles = new HashSet<string>(
                (allowedCallingAETitles ?? Enumerable.Empty<string>())
                    .Where(static value => !string.IsNullOrWhiteSpace(value))
                    .Select(static value => value.Trim()),
                StringComparer.OrdinalIgnoreCase);
            RequireCallingAeAllowlist = requireCallingAeAllowlist;
            // A negative limit is clamped to 0, and the association check treats 0 as no limit.
            MaxConcurrentAssociations = Math.Max(0, maxConcurrentAssociations);
            PublishRetainedHandoffToAppLocalState = publishRetainedHandoffToAppLocalState;
        }

        public string AeTitle { get; }

        public string ReceiveFolderPath { get; }

        public FileDiagnosticsLog Log { get; }

        public HashSet<string> AllowedCallingAETitles { get; }

        public bool RequireCallingAeAllowlist { get; }

        public int MaxConcurrentAssociations { get; }

        public bool PublishRetainedHandoffToAppLocalState { get; }

        public int ReceivedCount => Volatile.Read(ref mReceivedCount);

        public int EchoCount => Volatile.Read(ref mEchoCount);

        public int ActiveAssociationCount => Volatile.Read(ref mActiveAssociationCount);

        public int RejectedAssociationCount => Volatile.Read(ref mRejectedAssociationCount);

        public int IncrementReceived() => Interlocked.Increment(ref mReceivedCount);

        public int IncrementEcho() => Interlocked.Increment(ref mEchoCount);

        public int IncrementActiveAssociation() => Interlocked.Increment(ref mActiveAssociationCount);

        /// <summary>
        /// Compare-and-swap loop that never takes the count below zero: a read of 0 or less returns
        /// without change, and if another thread changes the value between read and swap, it
        /// retries with the new value.
        /// </summary>
        public void DecrementActiveAssociation()
        {
            while (true)
            {
                var current = Volatile.Read(ref mActiveAssociationCount);
                if (current <= 0)
                {
                    return;
                }

                if (Interlocked.CompareExchange(ref mActiveAssociationCount, current - 1, current) == current)
                {
                    return;
                }
            }
        }

        public int IncrementRejectedAssociation() => Interlocked.Increment(ref mRejectedAssociationCount);

        /// <summary>
        /// Checks run in a fixed order: allowlist switched off, then missing calling AE, then an
        /// unregistered calling AE. The detail string names the outcome and goes into the rejection
        /// log entry.
        /// </summary>
        public bool IsCallingAeAllowed(string? callingAeTitle, out string detail)
        {
            if (!RequireCallingAeAllowlist)
            {
                detail = "allowlist-not-required";
                return true;
            }

            if (string.IsNullOrWhiteSpace(callingAeTitle))
            {
                detail = "calling-ae-missing";
                return false;
            }

            // The incoming title is trimmed as the set entries were, so a space-padded caller
            // still matches.
            if (!AllowedCallingAETitles.Contains(callingAeTitle.Trim()))
            {
                detail = "calling-ae-not-registered";
                return false;
            }

            detail = "calling-ae-allowed";
            return true;
        }
    }

    /// <summary>
    /// One instance per connection, created by the server; mAssociationCounted ties that connection
    /// to at most one slot in the shared active count.
    /// </summary>
    private sealed class AgentStoreScp : DicomService, IDicomServiceProvider, IDicomCStoreProvider, IDicomCEchoProvider
    {
        /// <summary>
        /// Uncompressed syntaxes only, offered for Verification contexts, which carry C-ECHO.
        /// </summary>
        private static readonly DicomTransferSyntax[] AcceptedTransferSyntaxes =
        {
            DicomTransferSyntax.ExplicitVRLittleEndian,
            DicomTransferSyntax.ExplicitVRBigEndian,
            DicomTransferSyntax.ImplicitVRLittleEndian
        };

        /// <summary>
        /// Uncompressed, deflated, JPEG, JPEG-LS, JPEG 2000, RLE, JPIP, MPEG and HEVC syntaxes,
        /// offered for any context the storage check accepts.
        /// </summary>
        private static readonly DicomTransferSyntax[] AcceptedImageTransferSyntaxes =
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
            DicomTransferSyntax.HEVCH265Main10ProfileLevel51
        };

        /// <summary>
        /// 1 while this connection holds a slot in the active count, 0 otherwise.
        /// </summary>
        private int mAssociationCounted;

        public AgentStoreScp(
            FellowOakDicom.Network.INetworkStream stream,
            Encoding? fallbackEncoding,
            Microsoft.Extensions.Logging.ILogger? log,
            DicomServiceDependencies dependencies)
            : base(stream, fallbackEncoding, log, dependencies)
        {
        }

        /// <summary>
        /// Null when the server was given no ListenerState, which the association handler treats as
        /// grounds for rejection.
        /// </summary>
        private ListenerState? State => UserState as ListenerState;

        public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
        {
            var state = State;
            // With no state, every association is rejected as called-AE-not-recognized, and
            // nothing is counted or logged because there is no counter or log.
            if (state is null || !LORVIDEX.Core.Identity.AeTitle.Equals(association.CalledAE, state.AeTitle))
            {
                if (state is not null)
                {
                    state.IncrementRejectedAssociation();
                    state.Log.AppendAsync(
                        "AgentDicom",
                        "stage=association-rejected "
                        + $"reason=called-ae-mismatch callingAe=\"{association.CallingAE}\" "
                        + $"calledAe=\"{association.CalledAE}\" expected=\"{state.AeTitle}\"")
                        .GetAwaiter()
                        .GetResult();
                }

                return SendAssociationRejectAsync(
                    DicomRejectResult.Permanent,
                    DicomRejectSource.ServiceUser,
                    DicomRejectReason.CalledAENotRecognized);
            }

            if (!state.IsCallingAeAllowed(association.CallingAE, out var allowlistDetail))
            {
                state.IncrementRejectedAssociation();
                state.Log.AppendAsync(
                    "AgentDicom",
                    $"stage=association-rejected reason={allowlistDetail} callingAe={NormalizeAeForLog(association.CallingAE)} calledAe={NormalizeAeForLog(association.CalledAE)}")
                    .GetAwaiter()
                    .GetResult();
                return SendAssociationRejectAsync(
                    DicomRejectResult.Permanent,
                    DicomRejectSource.ServiceUser,
                    DicomRejectReason.CallingAENotRecognized);
            }

            // A limit of 0 skips this check. Example: with max 4 and 4 active, a fifth caller is
            // rejected as transient with temporary congestion, so it can try again later.
            if (state.MaxConcurrentAssociations > 0
                && state.ActiveAssociationCount >= state.MaxConcurrentAssociations)
            {
                state.IncrementRejectedAssociation();
                state.Log.AppendAsync(
                    "AgentDicom",
                    $"stage=association-rejected reason=temporary-congestion active={state.ActiveAssociationCount} max={state.MaxConcurrentAssociations} callingAe={NormalizeAeForLog(association.CallingAE)} calledAe={NormalizeAeForLog(association.CalledAE)}")
                    .GetAwaiter()
                    .GetResult();
                return SendAssociationRejectAsync(
                    DicomRejectResult.Transient,
                    DicomRejectSource.ServiceProviderPresentation,
                    DicomRejectReason.TemporaryCongestion);
            }

            // Contexts that are neither Verification nor a supported storage class are not
            // accepted here.
            foreach (var context in association.PresentationContexts)
            {
                if (context.AbstractSyntax == DicomUID.Verification)
                {
                    context.AcceptTransferSyntaxes(AcceptedTransferSyntaxes);
                }
                else if (IsSupportedStorageSopClass(context.AbstractSyntax))
                {
                    context.AcceptTransferSyntaxes(AcceptedImageTransferSyntaxes);
                }
            }

            // The slot is taken only after every check has passed, so rejected associations have
            // nothing to release.
            state.IncrementActiveAssociation();
            Interlocked.Exchange(ref mAssociationCounted, 1);
            return SendAssociationAcceptAsync(association);
        }

        /// <summary>
        /// A UID with any DICOM storage category counts as storage; otherwise
        /// DicomAcceptanceCatalog decides by UID string, and a null syntax is passed to it as null.
        /// </summary>
        private static bool IsSupportedStorageSopClass(DicomUID? abstractSyntax)
        {
            if (abstractSyntax is not null && abstractSyntax.StorageCategory != DicomStorageCategory.None)
            {
                return true;
            }

            return DicomAcceptanceCatalog.IsAcceptedSopClass(abstractSyntax?.UID);
        }

        /// <summary>
        /// Swapping to 0 lets only the first of release, abort or connection close decrement; later
        /// calls read 0 and do nothing.
        /// </summary>
        private void ReleaseAssociationSlot()
        {
            if (Interlocked.Exchange(ref mAssociationCounted, 0) == 1)
            {
                State?.DecrementActiveAssociation();
            }
        }

        public Task OnReceiveAssociationReleaseRequestAsync()
        {
            ReleaseAssociationSlot();
            return SendAssociationReleaseResponseAsync();
        }

        public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
        {
            ReleaseAssociationSlot();
        }

        public void OnConnectionClosed(Exception? exception)
        {
            ReleaseAssociationSlot();
        }

        /// <summary>
        /// Every echo is answered with Success; the count is skipped when there is no state.
        /// </summary>
        public Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request)
        {
            State?.IncrementEcho();
            return Task.FromResult(new DicomCEchoResponse(request, DicomStatus.Success));
        }

        /// <summary>
        /// Saves the dataset, optionally hands the saved file to the app-local publisher, then
        /// counts and logs it. The received counter rises only after the save and the handoff both
        /// complete.
        /// </summary>
        public async Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request)
        {
            var state = State;
            // Read before the try so the failure log entries can name the SOP class, with "(none)"
            // when the request has none.
            var sopClassUid = request.SOPClassUID?.UID ?? "(none)";

            try
            {
                // Created for each request, so a receive folder deleted while listening is made
                // again.
                Directory.CreateDirectory(state.ReceiveFolderPath);

                var sopInstanceUid = request.SOPInstanceUID?.UID;
                // The path chosen does not exist yet, so an instance resent with the same SOP
                // Instance UID is stored beside the earlier file instead of over it.
                var destinationPath = BuildUniqueDestinationPath(state.ReceiveFolderPath, sopInstanceUid);

                await request.File.SaveAsync(destinationPath);

                // The size is taken from disk after saving, and that is the value logged as bytes.
                var bytes = new FileInfo(destinationPath).Length;
                if (state.PublishRetainedHandoffToAppLocalState)
                {
                    var handoff = await AgentAppLocalStatePublisher
                        .PublishRetainedDicomAsync(destinationPath, state.Log);
                    // The handoff gets a log entry only when something was copied or failed.
                    if (handoff.CopiedCount > 0 || handoff.FailedCount > 0)
                    {
                        await state.Log.AppendAsync(
                            "AgentDicom",
                            $"stage=retained-handoff packages={handoff.PackageCount} copied={handoff.CopiedCount} failed={handoff.FailedCount}");
                    }
                }

                var total = state.IncrementReceived();
                await state.Log.AppendAsync(
                        "AgentDicom",
                        $"stage=received sopClass={sopClassUid} sopInstance={sopInstanceUid ?? "(none)"} bytes={bytes} callingAe={Association?.CallingAE ?? "(none)"} total={total}");

                return new DicomCStoreResponse(request, DicomStatus.Success);
            }
            catch (IOException ex)
            {
                await state.Log.AppendAsync("AgentDicom", "stage=receive-io-failed sopClass=" + sopClassUid, ex);
                return new DicomCStoreResponse(request, DicomStatus.ResourceLimitation);
            }
            catch (Exception ex)
            {
                await state.Log.AppendAsync("AgentDicom", "stage=receive-failed sopClass=" + sopClassUid, ex);
                return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
            }
        }

        /// <summary>
        /// Transport-level failures during receipt are only logged, and with no state nothing is
        /// done.
        /// </summary>
        public Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e)
        {
            var state = State;
            return state is null
                ? Task.CompletedTask
                : state.Log.AppendAsync("AgentDicom", "stage=receive-transport-exception", e);
        }

        /// <summary>
        /// Blank titles are logged as (none), so every entry keeps the same key=value shape.
        /// </summary>
        private static string NormalizeAeForLog(string? aeTitle) =>
            string.IsNullOrWhiteSpace(aeTitle) ? "(none)" : aeTitle.Trim();

        /// <summary>
        /// The base name comes from SopUid.ToFileNameSegment, or from a random GUID when the UID is
        /// blank. Example: if X.dcm exists, the next copy is X-2.dcm, and then X-3.dcm.
        /// </summary>
        private static string BuildUniqueDestinationPath(string folder, string? sopInstanceUid)
        {
            var baseName = string.IsNullOrWhiteSpace(sopInstanceUid)
                ? "no-sop-instance-uid-" + Guid.NewGuid().ToString("N")
                : SopUid.ToFileNameSegment(sopInstanceUid);

            var path = Path.Combine(folder, baseName + ".dcm");
            // Numbering starts at 2, so the first duplicate reads as the second copy.
            var suffix = 2;
            while (File.Exists(path))
            {
                path = Path.Combine(folder, $"{baseName}-{suffix}.dcm");
                suffix++;
            }

            return path;
        }
    }
}
