// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: one association over one connection (PS3.8 §9), DIMSE message exchange (PS3.7) and the provider interfaces.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom.IO;
using Microsoft.Extensions.Logging;

namespace FellowOakDicom.Network
{
    public interface IDicomServiceProvider
    {
        Task OnReceiveAssociationRequestAsync(DicomAssociation association);
        Task OnReceiveAssociationReleaseRequestAsync();
        void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);
        void OnConnectionClosed(Exception exception);
    }

    public interface IDicomCEchoProvider
    {
        Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request);
    }

    public interface IDicomCStoreProvider
    {
        Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request);
        Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e);
    }

    public interface IDicomCFindProvider
    {
        IAsyncEnumerable<DicomCFindResponse> OnCFindRequestAsync(DicomCFindRequest request);
    }

    public interface IDicomCMoveProvider
    {
        IAsyncEnumerable<DicomCMoveResponse> OnCMoveRequestAsync(DicomCMoveRequest request);
    }

    public interface IDicomCGetProvider
    {
        IAsyncEnumerable<DicomCGetResponse> OnCGetRequestAsync(DicomCGetRequest request);
    }

    public interface IDicomNServiceProvider
    {
        Task<DicomNActionResponse> OnNActionRequestAsync(DicomNActionRequest request);
    }

    public abstract class DicomService
    {
        private readonly INetworkStream mNetwork;
        private readonly Stream mStream;
        private readonly Encoding mFallbackEncoding;
        private readonly SemaphoreSlim mSendLock = new SemaphoreSlim(1, 1);
        private readonly Dictionary<ushort, DicomRequest> mPending = new Dictionary<ushort, DicomRequest>();
        private readonly List<Task> mHandlers = new List<Task>();
        private int mNextMessageId;
        private bool mEnding;
        private MemoryStream mCommandBytes, mDataBytes;
        private DimseCommand mCommand;
        internal bool IsRequestor;

        protected DicomService(INetworkStream stream, Encoding fallbackEncoding, ILogger log, DicomServiceDependencies dependencies)
        {
            mNetwork = stream;
            mStream = stream.AsStream();
            mFallbackEncoding = fallbackEncoding;
        }

        public object UserState { get; set; }
        public DicomAssociation Association { get; internal set; }

        public Task SendAssociationAcceptAsync(DicomAssociation association)
        {
            Association = association;
            foreach (DicomPresentationContext pc in association.PresentationContexts)
                if (pc.Result == DicomPresentationContextResult.Proposed) pc.SetResult(DicomPresentationContextResult.RejectAbstractSyntaxNotSupported);
            return SendPduAsync(Pdu.AssociateAC, Pdu.EncodeAssociate(association, false));
        }

        public Task SendAssociationRejectAsync(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
        {
            mEnding = true;
            return SendPduAsync(Pdu.AssociateRJ, Pdu.EncodeReject(result, source, reason));
        }

        public Task SendAssociationReleaseResponseAsync()
        {
            mEnding = true;
            return SendPduAsync(Pdu.ReleaseRP, new byte[4]);
        }

        // Sends a request on an accepted context of its SOP class; the responses go to its OnResponseReceived.
        public async Task SendRequestAsync(DicomRequest request)
        {
            DicomPresentationContext pc = FindContext(request)
                ?? throw new DicomNetworkException("No accepted presentation context for " + request.SOPClassUID?.UID);
            int id = Interlocked.Increment(ref mNextMessageId) & 0xFFFF;
            request.MessageID = (ushort)(id == 0 ? Interlocked.Increment(ref mNextMessageId) : id);
            request.PresentationContextId = pc.ID;
            lock (mPending) mPending[request.MessageID] = request;
            await SendMessageAsync(request, pc).ConfigureAwait(false);
        }

        internal Task SendResponseAsync(DicomResponse response)
        {
            DicomPresentationContext pc = Association.PresentationContexts.Find(p => p.ID == response.PresentationContextId);
            return SendMessageAsync(response, pc);
        }

        internal Task SendAssociationRequestAsync() => SendPduAsync(Pdu.AssociateRQ, Pdu.EncodeAssociate(Association, true));

        internal Task SendReleaseRequestAsync() => SendPduAsync(Pdu.ReleaseRQ, new byte[4]);

        internal async Task AbortAsync()
        {
            try { await SendPduAsync(Pdu.Abort, Pdu.EncodeAbort(DicomAbortSource.ServiceUser, DicomAbortReason.NotSpecified)).ConfigureAwait(false); }
            catch (Exception) { }
            Close();
        }

        internal void Close()
        {
            try { mNetwork.Dispose(); } catch (Exception) { }
        }

        // Hooks for the requestor side (the client).
        internal virtual void OnAssociateAccepted() { }
        internal virtual void OnAssociateRejected(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason) { }
        internal virtual void OnClosed(Exception exception) { }

        internal virtual Task<DicomCStoreResponse> OnCStoreRequestCoreAsync(DicomCStoreRequest request) =>
            this is IDicomCStoreProvider p ? p.OnCStoreRequestAsync(request) : Task.FromResult(new DicomCStoreResponse(request, DicomStatus.SOPClassNotSupported));

        internal DicomPresentationContext FindContext(DicomRequest request)
        {
            DicomPresentationContext fallback = null;
            foreach (DicomPresentationContext pc in Association.PresentationContexts)
            {
                if (pc.Result != DicomPresentationContextResult.Accept || pc.AbstractSyntax != request.SOPClassUID) continue;
                if (!(request is DicomCStoreRequest store)) return pc;
                DicomTransferSyntax have = store.TransferSyntax, ts = pc.AcceptedTransferSyntax;
                if (ts == have) return pc;
                // An uncompressed data set can be encoded in any uncompressed syntax; compressed ones are sent only as they are.
                if (fallback == null && !have.IsEncapsulated && !have.IsDeflate && !ts.IsEncapsulated && !ts.IsDeflate) fallback = pc;
            }
            return fallback;
        }

        // The receive loop: runs until release, reject, abort or the end of the connection.
        internal async Task RunAsync()
        {
            Exception error = null;
            try
            {
                while (!mEnding)
                {
                    var pdu = await Pdu.ReadAsync(mStream, CancellationToken.None).ConfigureAwait(false);
                    if (pdu == null) break;
                    byte[] body = pdu.Value.Body;
                    switch (pdu.Value.Type)
                    {
                        case Pdu.AssociateRQ:
                            DicomAssociation association = Pdu.DecodeAssociateRequest(body);
                            association.RemoteHost = mNetwork.RemoteHost;
                            association.RemotePort = mNetwork.RemotePort;
                            Association = association;
                            if (this is IDicomServiceProvider provider) await provider.OnReceiveAssociationRequestAsync(association).ConfigureAwait(false);
                            else await SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.NoReasonGiven).ConfigureAwait(false);
                            break;
                        case Pdu.AssociateAC:
                            Pdu.DecodeAssociateAccept(body, Association);
                            OnAssociateAccepted();
                            break;
                        case Pdu.AssociateRJ:
                            var (result, source, reason) = Pdu.DecodeReject(body);
                            mEnding = true;
                            OnAssociateRejected(result, source, reason);
                            break;
                        case Pdu.PDataTF:
                            foreach (Pdv pdv in Pdu.DecodePData(body)) await OnPdvAsync(pdv).ConfigureAwait(false);
                            break;
                        case Pdu.ReleaseRQ:
                            Task[] running;
                            lock (mHandlers) running = mHandlers.ToArray();
                            await Task.WhenAll(running).ConfigureAwait(false);
                            if (!IsRequestor && this is IDicomServiceProvider releaseProvider)
                                await releaseProvider.OnReceiveAssociationReleaseRequestAsync().ConfigureAwait(false);
                            else await SendAssociationReleaseResponseAsync().ConfigureAwait(false);
                            mEnding = true;
                            break;
                        case Pdu.ReleaseRP:
                            mEnding = true;
                            break;
                        case Pdu.Abort:
                            var (abortSource, abortReason) = Pdu.DecodeAbort(body);
                            mEnding = true;
                            if (this is IDicomServiceProvider abortProvider) abortProvider.OnReceiveAbort(abortSource, abortReason);
                            error = new DicomNetworkException($"Association aborted by the peer ({abortSource}, {abortReason})");
                            break;
                        default:
                            await SendPduAsync(Pdu.Abort, Pdu.EncodeAbort(DicomAbortSource.ServiceProvider, DicomAbortReason.UnrecognizedPDU)).ConfigureAwait(false);
                            throw new DicomNetworkException("Unrecognized PDU type " + pdu.Value.Type);
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            finally
            {
                List<DicomRequest> unanswered;
                lock (mPending) { unanswered = new List<DicomRequest>(mPending.Values); mPending.Clear(); }
                foreach (DicomRequest r in unanswered)
                    r.Completion.TrySetException(error ?? new DicomNetworkException("Association ended before the response to message " + r.MessageID));
                Close();
                if (this is IDicomServiceProvider provider)
                {
                    try { provider.OnConnectionClosed(error); } catch (Exception) { }
                }
                OnClosed(error);
            }
        }

        // Assembles command and data fragments (PS3.8 Annex E) into messages.
        private async Task OnPdvAsync(Pdv pdv)
        {
            if (pdv.IsCommand)
            {
                (mCommandBytes ??= new MemoryStream()).Write(pdv.Data, 0, pdv.Data.Length);
                if (!pdv.IsLast) return;
                DimseCommand command = DimseCommand.Decode(mCommandBytes.ToArray());
                mCommandBytes = null;
                if (command.GetUShort(DimseCommand.CommandDataSetType, DimseCommand.NoDataSet) == DimseCommand.NoDataSet)
                    await OnMessageAsync(command, pdv.ContextId, null).ConfigureAwait(false);
                else
                {
                    mCommand = command;
                    mDataBytes = new MemoryStream();
                }
            }
            else
            {
                if (mCommand == null) throw new DicomNetworkException("Data set fragment without a command");
                mDataBytes.Write(pdv.Data, 0, pdv.Data.Length);
                if (!pdv.IsLast) return;
                DimseCommand command = mCommand;
                byte[] data = mDataBytes.ToArray();
                mCommand = null;
                mDataBytes = null;
                await OnMessageAsync(command, pdv.ContextId, data).ConfigureAwait(false);
            }
        }

        private Task OnMessageAsync(DimseCommand command, byte contextId, byte[] data)
        {
            DicomPresentationContext pc = Association?.PresentationContexts.Find(p => p.ID == contextId);
            DicomTransferSyntax syntax = pc?.AcceptedTransferSyntax ?? DicomTransferSyntax.ImplicitVRLittleEndian;
            ushort field = command.GetUShort(DimseCommand.CommandField);
            if ((field & 0x8000) != 0)
            {
                DicomRequest request;
                lock (mPending) mPending.TryGetValue(command.GetUShort(DimseCommand.MessageIDBeingRespondedTo), out request);
                if (request == null) return Task.CompletedTask;
                DicomResponse response = request.CreateResponse(command);
                response.PresentationContextId = contextId;
                if (data != null) response.Dataset = DicomDatasetCodec.Decode(data, 0, data.Length, syntax, mFallbackEncoding);
                try { request.PostResponse(response); }
                catch (Exception) { }
                if (response.Status.State != DicomState.Pending)
                {
                    lock (mPending) mPending.Remove(request.MessageID);
                    request.Completion.TrySetResult(true);
                }
                return Task.CompletedTask;
            }

            DicomRequest incoming = (DicomCommandField)field switch
            {
                DicomCommandField.CEchoRequest => new DicomCEchoRequest(command),
                DicomCommandField.CStoreRequest => new DicomCStoreRequest(command),
                DicomCommandField.CFindRequest => new DicomCFindRequest(command),
                DicomCommandField.CMoveRequest => new DicomCMoveRequest(command),
                DicomCommandField.CGetRequest => new DicomCGetRequest(command),
                DicomCommandField.NActionRequest => new DicomNActionRequest(command),
                DicomCommandField.NEventReportRequest => new DicomNEventReportRequest(command),
                _ => null
            };
            if (incoming == null) return Task.CompletedTask;   // C-CANCEL and the services not provided
            incoming.PresentationContextId = contextId;
            Task handler = Task.Run(() => HandleRequestAsync(incoming, syntax, data));
            lock (mHandlers)
            {
                mHandlers.RemoveAll(t => t.IsCompleted);
                mHandlers.Add(handler);
            }
            return Task.CompletedTask;
        }

        private async Task HandleRequestAsync(DicomRequest request, DicomTransferSyntax syntax, byte[] data)
        {
            try
            {
                if (request is DicomCStoreRequest store)
                {
                    await HandleStoreAsync(store, syntax, data).ConfigureAwait(false);
                    return;
                }
                if (data != null) request.Dataset = DicomDatasetCodec.Decode(data, 0, data.Length, syntax, mFallbackEncoding);
                switch (request)
                {
                    case DicomCEchoRequest echo when this is IDicomCEchoProvider p:
                        await SendResponseAsync(await p.OnCEchoRequestAsync(echo).ConfigureAwait(false)).ConfigureAwait(false);
                        break;
                    case DicomCFindRequest find when this is IDicomCFindProvider p:
                        await SendAllAsync(p.OnCFindRequestAsync(find), request).ConfigureAwait(false);
                        break;
                    case DicomCMoveRequest move when this is IDicomCMoveProvider p:
                        await SendAllAsync(p.OnCMoveRequestAsync(move), request).ConfigureAwait(false);
                        break;
                    case DicomCGetRequest get when this is IDicomCGetProvider p:
                        await SendAllAsync(p.OnCGetRequestAsync(get), request).ConfigureAwait(false);
                        break;
                    case DicomNActionRequest action when this is IDicomNServiceProvider p:
                        await SendResponseAsync(await p.OnNActionRequestAsync(action).ConfigureAwait(false)).ConfigureAwait(false);
                        break;
                    default:   // N-EVENT-REPORT too: no provider here receives event reports
                        await SendResponseAsync(ResponseTo(request, DicomStatus.UnrecognizedOperation)).ConfigureAwait(false);
                        break;
                }
            }
            catch (Exception)
            {
                try { await SendResponseAsync(ResponseTo(request, DicomStatus.ProcessingFailure)).ConfigureAwait(false); }
                catch (Exception) { }
            }
        }

        // Sends pending responses as they come and makes sure a final (non-pending) response ends the operation.
        private async Task SendAllAsync<T>(IAsyncEnumerable<T> responses, DicomRequest request) where T : DicomResponse
        {
            bool final = false;
            if (responses != null)
            {
                await foreach (T response in responses.ConfigureAwait(false))
                {
                    if (response == null) continue;
                    await SendResponseAsync(response).ConfigureAwait(false);
                    final = response.Status.State != DicomState.Pending;
                    if (final) break;
                }
            }
            if (!final) await SendResponseAsync(ResponseTo(request, DicomStatus.Success)).ConfigureAwait(false);
        }

        // A received C-STORE data set is written as a Part 10 file (its bytes as received) and opened as request.File.
        private async Task HandleStoreAsync(DicomCStoreRequest store, DicomTransferSyntax syntax, byte[] data)
        {
            string temp = Path.Combine(Path.GetTempPath(), "fonet-" + Guid.NewGuid().ToString("N") + ".dcm");
            try
            {
                DicomCStoreResponse response;
                try
                {
                    using (FileStream fs = File.Create(temp))
                    {
                        Part10.WriteHeader(fs, store.SOPClassUID?.UID, store.SOPInstanceUID?.UID, syntax.UID.UID,
                            IsRequestor ? Association?.CalledAE : Association?.CallingAE);
                        if (data != null) fs.Write(data, 0, data.Length);
                    }
                    store.File = mFallbackEncoding == null ? DicomFile.Open(temp) : DicomFile.Open(temp, mFallbackEncoding);
                    store.Dataset = store.File.Dataset;
                }
                catch (Exception e)
                {
                    if (this is IDicomCStoreProvider p) await p.OnCStoreRequestExceptionAsync(temp, e).ConfigureAwait(false);
                    await SendResponseAsync(new DicomCStoreResponse(store, DicomStatus.ProcessingFailure)).ConfigureAwait(false);
                    return;
                }
                try { response = await OnCStoreRequestCoreAsync(store).ConfigureAwait(false); }
                catch (Exception) { response = null; }
                await SendResponseAsync(response ?? new DicomCStoreResponse(store, DicomStatus.ProcessingFailure)).ConfigureAwait(false);
            }
            finally
            {
                try { File.Delete(temp); } catch (Exception) { }
            }
        }

        private static DicomResponse ResponseTo(DicomRequest request, DicomStatus status) => request switch
        {
            DicomCEchoRequest r => new DicomCEchoResponse(r, status),
            DicomCStoreRequest r => new DicomCStoreResponse(r, status),
            DicomCFindRequest r => new DicomCFindResponse(r, status),
            DicomCMoveRequest r => new DicomCMoveResponse(r, status),
            DicomCGetRequest r => new DicomCGetResponse(r, status),
            DicomNActionRequest r => new DicomNActionResponse(r, status),
            DicomNEventReportRequest r => new DicomNEventReportResponse(r, status),
            _ => throw new ArgumentException("Unknown request type")
        };

        // Command set (Implicit VR Little Endian), then the data set in the context's syntax, each fragmented to the peer's maximum PDU length.
        private async Task SendMessageAsync(DicomMessage message, DicomPresentationContext pc)
        {
            if (pc == null) throw new DicomNetworkException("No presentation context for " + message);
            DicomTransferSyntax syntax = pc.AcceptedTransferSyntax ?? DicomTransferSyntax.ImplicitVRLittleEndian;
            byte[] data = message is DicomCStoreRequest store && store.Dataset != null ? store.GetDataBytes(syntax)
                : message.Dataset == null ? null : DicomDatasetCodec.Encode(message.Dataset, syntax);
            message.Command.SetUShort(DimseCommand.CommandDataSetType, data == null ? DimseCommand.NoDataSet : (ushort)0x0001);
            byte[] command = message.Command.Encode();
            await mSendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await SendFragmentsAsync(pc.ID, true, command).ConfigureAwait(false);
                if (data != null) await SendFragmentsAsync(pc.ID, false, data).ConfigureAwait(false);
            }
            finally
            {
                mSendLock.Release();
            }
        }

        private async Task SendFragmentsAsync(byte contextId, bool command, byte[] bytes)
        {
            uint max = Association?.MaximumPDULength ?? 0;
            int chunk = max == 0 || max > (1 << 20) ? 1 << 20 : Math.Max(1, (int)max - 6);
            int offset = 0;
            do
            {
                int count = Math.Min(chunk, bytes.Length - offset);
                bool last = offset + count == bytes.Length;
                await Pdu.WriteAsync(mStream, Pdu.PDataTF, Pdu.EncodePData(contextId, command, last, bytes, offset, count), CancellationToken.None).ConfigureAwait(false);
                offset += count;
            }
            while (offset < bytes.Length);
        }

        private async Task SendPduAsync(byte type, byte[] body)
        {
            await mSendLock.WaitAsync().ConfigureAwait(false);
            try { await Pdu.WriteAsync(mStream, type, body, CancellationToken.None).ConfigureAwait(false); }
            finally { mSendLock.Release(); }
        }
    }
}
