// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: the DICOM client (association requestor) that sends queued requests over one association.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom.Network.Client.EventArguments;

namespace FellowOakDicom.Network.Client.EventArguments
{
    public class AssociationAcceptedEventArgs : EventArgs
    {
        public AssociationAcceptedEventArgs(DicomAssociation association) => Association = association;
        public DicomAssociation Association { get; }
    }

    public class AssociationRejectedEventArgs : EventArgs
    {
        public AssociationRejectedEventArgs(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
        {
            Result = result;
            Source = source;
            Reason = reason;
        }

        public DicomRejectResult Result { get; }
        public DicomRejectSource Source { get; }
        public DicomRejectReason Reason { get; }
    }
}

namespace FellowOakDicom.Network.Client
{
    // Answers a C-STORE sub-operation of a C-GET received by the client.
    public delegate Task<DicomCStoreResponse> OnCStoreRequestAsyncHandler(DicomCStoreRequest request);

    public interface IDicomClient
    {
        List<DicomPresentationContext> AdditionalPresentationContexts { get; set; }
        OnCStoreRequestAsyncHandler OnCStoreRequest { get; set; }
        event EventHandler<AssociationAcceptedEventArgs> AssociationAccepted;
        event EventHandler<AssociationRejectedEventArgs> AssociationRejected;
        void NegotiateAsyncOps(int maxInvoked = 1, int maxPerformed = 1);
        Task AddRequestAsync(DicomRequest dicomRequest);
        Task AddRequestsAsync(IEnumerable<DicomRequest> dicomRequests);
        Task SendAsync(CancellationToken cancellationToken = default);
    }

    public static class DicomClientFactory
    {
        public static IDicomClient Create(string host, int port, bool useTls, string callingAe, string calledAe) =>
            new DicomClient(host, port, useTls, callingAe, calledAe);
    }

    internal sealed class DicomClient : IDicomClient
    {
        private static readonly TimeSpan NegotiationTimeout = TimeSpan.FromSeconds(60);
        private readonly string mHost, mCallingAe, mCalledAe;
        private readonly int mPort;
        private readonly bool mUseTls;
        private readonly List<DicomRequest> mQueue = new List<DicomRequest>();
        private int mMaxInvoked = 1, mMaxPerformed = 1;

        internal DicomClient(string host, int port, bool useTls, string callingAe, string calledAe)
        {
            mHost = host;
            mPort = port;
            mUseTls = useTls;
            mCallingAe = callingAe;
            mCalledAe = calledAe;
        }

        public List<DicomPresentationContext> AdditionalPresentationContexts { get; set; } = new List<DicomPresentationContext>();
        public OnCStoreRequestAsyncHandler OnCStoreRequest { get; set; }
        public event EventHandler<AssociationAcceptedEventArgs> AssociationAccepted;
        public event EventHandler<AssociationRejectedEventArgs> AssociationRejected;

        public void NegotiateAsyncOps(int maxInvoked = 1, int maxPerformed = 1)
        {
            mMaxInvoked = maxInvoked;
            mMaxPerformed = maxPerformed;
        }

        public Task AddRequestAsync(DicomRequest dicomRequest)
        {
            lock (mQueue) mQueue.Add(dicomRequest);
            return Task.CompletedTask;
        }

        public Task AddRequestsAsync(IEnumerable<DicomRequest> dicomRequests)
        {
            lock (mQueue) mQueue.AddRange(dicomRequests);
            return Task.CompletedTask;
        }

        // Opens one association for the queued requests, sends them one at a time (each until its final response), then releases.
        public async Task SendAsync(CancellationToken cancellationToken = default)
        {
            List<DicomRequest> requests;
            lock (mQueue) { requests = new List<DicomRequest>(mQueue); mQueue.Clear(); }
            if (requests.Count == 0) return;

            var tcp = new TcpClient { NoDelay = true };
            ClientService service = null;
            try
            {
                await tcp.ConnectAsync(mHost, mPort, cancellationToken).ConfigureAwait(false);
                Stream stream = tcp.GetStream();
                if (mUseTls)
                {
                    var ssl = new SslStream(stream, false);
                    await ssl.AuthenticateAsClientAsync(mHost).ConfigureAwait(false);
                    stream = ssl;
                }
                var association = new DicomAssociation(mCallingAe, mCalledAe)
                {
                    RemoteHost = mHost, RemotePort = mPort, MaxAsyncOpsInvoked = mMaxInvoked, MaxAsyncOpsPerformed = mMaxPerformed
                };
                ProposeContexts(association, requests);
                service = new ClientService(new TcpNetworkStream(tcp, stream), this) { Association = association };
                Task run = service.RunAsync();

                await service.SendAssociationRequestAsync().ConfigureAwait(false);
                bool accepted = await service.Negotiated.Task.WaitAsync(NegotiationTimeout, cancellationToken).ConfigureAwait(false);
                if (!accepted) throw new DicomNetworkException($"Association rejected ({service.Rejection})");

                var unsent = new List<DicomRequest>();
                foreach (DicomRequest request in requests)
                {
                    if (service.FindContext(request) == null) { unsent.Add(request); continue; }
                    await service.SendRequestAsync(request).ConfigureAwait(false);
                    await request.Completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
                }

                await service.SendReleaseRequestAsync().ConfigureAwait(false);
                try { await run.WaitAsync(NegotiationTimeout).ConfigureAwait(false); }
                catch (TimeoutException) { service.Close(); }
                if (unsent.Count > 0)
                    throw new DicomNetworkException("No accepted presentation context for " + string.Join(", ", unsent.Select(r => r.SOPClassUID?.UID).Distinct()));
            }
            catch (Exception)
            {
                if (service != null) await service.AbortAsync().ConfigureAwait(false);
                else tcp.Dispose();
                throw;
            }
        }

        // One context per SOP class and syntax set: Explicit and Implicit VR Little Endian, or a compressed file's own syntax; then the caller's extra contexts.
        private void ProposeContexts(DicomAssociation association, List<DicomRequest> requests)
        {
            var proposed = new HashSet<string>();
            int id = 1;
            void Propose(DicomPresentationContext pc)
            {
                string key = pc.AbstractSyntax?.UID + "|" + string.Join(",", pc.GetTransferSyntaxes().Select(t => t.UID.UID)) + "|" + pc.HasRoles;
                if (pc.AbstractSyntax == null || id > 255 || !proposed.Add(key)) return;
                pc.ID = (byte)id;
                id += 2;
                association.PresentationContexts.Add(pc);
            }
            foreach (DicomRequest request in requests)
            {
                var pc = new DicomPresentationContext(0, request.SOPClassUID);
                DicomTransferSyntax own = (request as DicomCStoreRequest)?.TransferSyntax;
                if (own != null && (own.IsEncapsulated || own.IsDeflate)) pc.AddTransferSyntax(own);
                else
                {
                    pc.AddTransferSyntax(DicomTransferSyntax.ExplicitVRLittleEndian);
                    pc.AddTransferSyntax(DicomTransferSyntax.ImplicitVRLittleEndian);
                    if (own == DicomTransferSyntax.ExplicitVRBigEndian) pc.AddTransferSyntax(own);
                }
                // The sender of an event report is the SCP of the class, so it proposes that role (PS3.4 J.3.3, PS3.7 §D.3.3.4).
                if (request is DicomNEventReportRequest) pc.SetRoles(false, true);
                Propose(pc);
            }
            foreach (DicomPresentationContext extra in AdditionalPresentationContexts ?? new List<DicomPresentationContext>())
            {
                if (extra == null) continue;
                var pc = new DicomPresentationContext(0, extra.AbstractSyntax);
                foreach (DicomTransferSyntax ts in extra.GetTransferSyntaxes()) pc.AddTransferSyntax(ts);
                if (extra.HasRoles) pc.SetRoles(extra.UserRole, extra.ProviderRole);
                Propose(pc);
            }
        }

        internal void RaiseAccepted(DicomAssociation association) => AssociationAccepted?.Invoke(this, new AssociationAcceptedEventArgs(association));

        internal void RaiseRejected(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason) =>
            AssociationRejected?.Invoke(this, new AssociationRejectedEventArgs(result, source, reason));

        private sealed class ClientService : DicomService
        {
            private readonly DicomClient mClient;
            internal readonly TaskCompletionSource<bool> Negotiated = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            internal string Rejection;

            internal ClientService(INetworkStream stream, DicomClient client) : base(stream, null, null, null)
            {
                mClient = client;
                IsRequestor = true;
            }

            internal override void OnAssociateAccepted()
            {
                try { mClient.RaiseAccepted(Association); } catch (Exception) { }
                Negotiated.TrySetResult(true);
            }

            internal override void OnAssociateRejected(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
            {
                Rejection = $"{result}, {source}, {reason}";
                try { mClient.RaiseRejected(result, source, reason); } catch (Exception) { }
                Negotiated.TrySetResult(false);
            }

            internal override void OnClosed(Exception exception) =>
                Negotiated.TrySetException(exception ?? new DicomNetworkException("Connection closed during association negotiation"));

            internal override Task<DicomCStoreResponse> OnCStoreRequestCoreAsync(DicomCStoreRequest request) =>
                mClient.OnCStoreRequest != null ? mClient.OnCStoreRequest(request)
                    : Task.FromResult(new DicomCStoreResponse(request, DicomStatus.SOPClassNotSupported));
        }
    }
}
