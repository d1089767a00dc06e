// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: the upper layer PDUs of PS3.8 §9.3, encoded and decoded.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FellowOakDicom.Network
{
    internal sealed class DicomNetworkException : Exception
    {
        internal DicomNetworkException(string message) : base(message) { }
    }

    // One presentation data value of a P-DATA-TF PDU (PS3.8 §9.3.5.1, message control header of Annex E.2).
    internal sealed class Pdv
    {
        internal byte ContextId;
        internal bool IsCommand;
        internal bool IsLast;
        internal byte[] Data;
    }

    internal static class Pdu
    {
        internal const byte AssociateRQ = 1, AssociateAC = 2, AssociateRJ = 3, PDataTF = 4, ReleaseRQ = 5, ReleaseRP = 6, Abort = 7;
        private const string ApplicationContextName = "1.2.840.10008.3.1.1.1";
        internal const string ImplementationClassUid = "2.25.43105894335344435889762829440463517257";
        internal const string ImplementationVersion = "FODICOM_STANDIN";
        internal const uint LocalMaxPduLength = 65536;

        // Reads one PDU; null when the peer closed the connection between PDUs.
        internal static async Task<(byte Type, byte[] Body)?> ReadAsync(Stream stream, CancellationToken ct)
        {
            var header = new byte[6];
            int got = await stream.ReadAtLeastAsync(header, 6, false, ct).ConfigureAwait(false);
            if (got == 0) return null;
            if (got < 6) throw new EndOfStreamException("Connection closed inside a PDU header");
            uint length = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(2));
            if (length > 256u * 1024 * 1024) throw new DicomNetworkException("PDU length too large: " + length);
            var body = new byte[length];
            await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
            return (header[0], body);
        }

        internal static async Task WriteAsync(Stream stream, byte type, byte[] body, CancellationToken ct)
        {
            var pdu = new byte[6 + body.Length];
            pdu[0] = type;
            BinaryPrimitives.WriteUInt32BigEndian(pdu.AsSpan(2), (uint)body.Length);
            body.CopyTo(pdu, 6);
            await stream.WriteAsync(pdu, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }

        // A-ASSOCIATE-RQ (§9.3.2) or A-ASSOCIATE-AC (§9.3.3) body.
        internal static byte[] EncodeAssociate(DicomAssociation a, bool request)
        {
            var w = new Builder();
            w.U16(1); w.U16(0);
            w.Raw(Ae(a.CalledAE)); w.Raw(Ae(a.CallingAE)); w.Raw(new byte[32]);
            w.Item(0x10, x => x.Ascii(ApplicationContextName));
            var roles = new HashSet<string>();
            foreach (DicomPresentationContext pc in a.PresentationContexts)
            {
                w.Item(request ? (byte)0x20 : (byte)0x21, x =>
                {
                    x.U8(pc.ID); x.U8(0);
                    x.U8(request ? (byte)0 : pc.Result == DicomPresentationContextResult.Proposed
                        ? (byte)DicomPresentationContextResult.RejectAbstractSyntaxNotSupported : (byte)pc.Result);
                    x.U8(0);
                    if (request)
                    {
                        x.Item(0x30, y => y.Ascii(pc.AbstractSyntax.UID));
                        foreach (DicomTransferSyntax ts in pc.GetTransferSyntaxes()) x.Item(0x40, y => y.Ascii(ts.UID.UID));
                    }
                    else
                    {
                        DicomTransferSyntax ts = pc.AcceptedTransferSyntax ?? DicomTransferSyntax.ImplicitVRLittleEndian;
                        x.Item(0x40, y => y.Ascii(ts.UID.UID));
                    }
                });
            }
            w.Item(0x50, u =>
            {
                u.Item(0x51, x => x.U32(LocalMaxPduLength));
                u.Item(0x52, x => x.Ascii(ImplementationClassUid));
                if (request ? a.MaxAsyncOpsInvoked != 1 || a.MaxAsyncOpsPerformed != 1 : a.AsyncOpsProposed)
                    u.Item(0x53, x => { x.U16((ushort)a.MaxAsyncOpsInvoked); x.U16((ushort)a.MaxAsyncOpsPerformed); });
                foreach (DicomPresentationContext pc in a.PresentationContexts)
                {
                    // SCP/SCU role selection (PS3.7 §D.3.3.4): proposed by the requestor, echoed (accepted) by the acceptor.
                    if (!pc.HasRoles || !roles.Add(pc.AbstractSyntax.UID)) continue;
                    if (!request && pc.Result != DicomPresentationContextResult.Accept) continue;
                    u.Item(0x54, x =>
                    {
                        x.U16((ushort)Encoding.ASCII.GetByteCount(pc.AbstractSyntax.UID)); x.Ascii(pc.AbstractSyntax.UID);
                        x.U8(pc.UserRole ? (byte)1 : (byte)0); x.U8(pc.ProviderRole ? (byte)1 : (byte)0);
                    });
                }
                u.Item(0x55, x => x.Ascii(ImplementationVersion));
                foreach (DicomExtendedNegotiation n in a.ExtendedNegotiations)
                {
                    // Extended negotiation (PS3.7 §D.3.3.5): the acceptor answers only what it accepted.
                    DicomServiceApplicationInfo info = request ? n.RequestedApplicationInfo : n.AcceptedApplicationInfo;
                    if (info == null) continue;
                    u.Item(0x56, x =>
                    {
                        x.U16((ushort)Encoding.ASCII.GetByteCount(n.SopClassUid.UID)); x.Ascii(n.SopClassUid.UID);
                        x.Raw(info.GetBytes());
                    });
                }
            });
            return w.ToArray();
        }

        internal static DicomAssociation DecodeAssociateRequest(byte[] b)
        {
            var a = new DicomAssociation(Text(b, 20, 16), Text(b, 4, 16));
            a.MaxAsyncOpsInvoked = a.MaxAsyncOpsPerformed = 1;
            var roles = new Dictionary<string, (bool, bool)>();
            foreach (var (type, start, len) in Items(b, 68, b.Length))
            {
                if (type == 0x20)
                {
                    var pc = new DicomPresentationContext(b[start], null);
                    foreach (var (st, ss, sl) in Items(b, start + 4, start + len))
                    {
                        if (st == 0x30) pc.AbstractSyntax = DicomUID.Parse(Text(b, ss, sl));
                        else if (st == 0x40) pc.AddTransferSyntax(DicomTransferSyntax.Parse(Text(b, ss, sl)));
                    }
                    a.PresentationContexts.Add(pc);
                }
                else if (type == 0x50)
                {
                    foreach (var (st, ss, sl) in Items(b, start, start + len))
                    {
                        if (st == 0x51) a.MaximumPDULength = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(ss));
                        else if (st == 0x53)
                        {
                            a.AsyncOpsProposed = true;
                            // This acceptor answers that it performs one operation at a time (PS3.7 §D.3.3.3).
                        }
                        else if (st == 0x54)
                        {
                            int ul = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(ss));
                            roles[Text(b, ss + 2, ul)] = (b[ss + 2 + ul] == 1, b[ss + 3 + ul] == 1);
                        }
                        else if (st == 0x56)
                        {
                            int ul = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(ss));
                            var info = new DicomServiceApplicationInfo(b.AsSpan(ss + 2 + ul, sl - 2 - ul).ToArray());
                            a.ExtendedNegotiations.Add(new DicomExtendedNegotiation(DicomUID.Parse(Text(b, ss + 2, ul)), info));
                        }
                    }
                }
            }
            foreach (DicomPresentationContext pc in a.PresentationContexts)
                if (pc.AbstractSyntax != null && roles.TryGetValue(pc.AbstractSyntax.UID, out var r)) pc.SetRoles(r.Item1, r.Item2);
            return a;
        }

        // Reads the results of an A-ASSOCIATE-AC into the association that was proposed.
        internal static void DecodeAssociateAccept(byte[] b, DicomAssociation a)
        {
            a.MaxAsyncOpsInvoked = a.MaxAsyncOpsPerformed = 1;
            foreach (var (type, start, len) in Items(b, 68, b.Length))
            {
                if (type == 0x21)
                {
                    DicomPresentationContext pc = a.PresentationContexts.Find(p => p.ID == b[start]);
                    if (pc == null) continue;
                    DicomTransferSyntax ts = null;
                    foreach (var (st, ss, sl) in Items(b, start + 4, start + len))
                        if (st == 0x40) ts = DicomTransferSyntax.Parse(Text(b, ss, sl));
                    var result = (DicomPresentationContextResult)b[start + 2];
                    pc.SetResult(result, result == DicomPresentationContextResult.Accept ? ts : null);
                }
                else if (type == 0x50)
                {
                    foreach (var (st, ss, sl) in Items(b, start, start + len))
                    {
                        if (st == 0x51) a.MaximumPDULength = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(ss));
                        else if (st == 0x53)
                        {
                            a.MaxAsyncOpsInvoked = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(ss));
                            a.MaxAsyncOpsPerformed = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(ss + 2));
                        }
                    }
                }
            }
        }

        // A-ASSOCIATE-RJ (§9.3.4): reserved, result, source, reason/diagnostic.
        internal static byte[] EncodeReject(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason) =>
            new byte[] { 0, (byte)result, (byte)source, (byte)((int)reason & 0xFF) };

        internal static (DicomRejectResult, DicomRejectSource, DicomRejectReason) DecodeReject(byte[] b)
        {
            var source = (DicomRejectSource)b[2];
            int reason = b[3];
            if (source == DicomRejectSource.ServiceProviderACSE && reason == 2) reason = (int)DicomRejectReason.ProtocolVersionNotSupported;
            else if (source == DicomRejectSource.ServiceProviderPresentation) reason |= 0x200;
            return ((DicomRejectResult)b[1], source, (DicomRejectReason)reason);
        }

        // A-ABORT (§9.3.8): two reserved bytes, source, reason/diagnostic.
        internal static byte[] EncodeAbort(DicomAbortSource source, DicomAbortReason reason) => new byte[] { 0, 0, (byte)source, (byte)reason };

        internal static (DicomAbortSource, DicomAbortReason) DecodeAbort(byte[] b) => ((DicomAbortSource)b[2], (DicomAbortReason)b[3]);

        // P-DATA-TF (§9.3.5) holding one PDV.
        internal static byte[] EncodePData(byte contextId, bool command, bool last, byte[] data, int offset, int count)
        {
            var body = new byte[6 + count];
            BinaryPrimitives.WriteUInt32BigEndian(body, (uint)(2 + count));
            body[4] = contextId;
            body[5] = (byte)((command ? 1 : 0) | (last ? 2 : 0));
            Buffer.BlockCopy(data, offset, body, 6, count);
            return body;
        }

        internal static List<Pdv> DecodePData(byte[] b)
        {
            var list = new List<Pdv>();
            int p = 0;
            while (p + 6 <= b.Length)
            {
                int len = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p));
                if (len < 2 || p + 4 + len > b.Length) throw new DicomNetworkException("Malformed PDV item");
                list.Add(new Pdv
                {
                    ContextId = b[p + 4], IsCommand = (b[p + 5] & 1) != 0, IsLast = (b[p + 5] & 2) != 0,
                    Data = b.AsSpan(p + 6, len - 2).ToArray()
                });
                p += 4 + len;
            }
            return list;
        }

        private static IEnumerable<(byte Type, int Start, int Length)> Items(byte[] b, int from, int to)
        {
            int p = from;
            while (p + 4 <= to)
            {
                int len = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(p + 2));
                if (p + 4 + len > to) throw new DicomNetworkException("Malformed PDU item");
                yield return (b[p], p + 4, len);
                p += 4 + len;
            }
        }

        private static string Text(byte[] b, int start, int length) => Encoding.ASCII.GetString(b, start, length).Trim('\0', ' ');

        private static byte[] Ae(string ae)
        {
            var bytes = new byte[16];
            bytes.AsSpan().Fill((byte)' ');
            Encoding.ASCII.GetBytes((ae ?? string.Empty).Trim(), 0, Math.Min(16, (ae ?? string.Empty).Trim().Length), bytes, 0);
            return bytes;
        }

        // Big endian writer with nested items of a one-byte type, a reserved byte and a two-byte length.
        private sealed class Builder
        {
            private readonly MemoryStream mStream = new MemoryStream();
            internal void U8(byte v) => mStream.WriteByte(v);
            internal void U16(ushort v) { U8((byte)(v >> 8)); U8((byte)v); }
            internal void U32(uint v) { U16((ushort)(v >> 16)); U16((ushort)v); }
            internal void Raw(byte[] v) => mStream.Write(v, 0, v.Length);
            internal void Ascii(string v) => Raw(Encoding.ASCII.GetBytes(v));
            internal void Item(byte type, Action<Builder> content)
            {
                var inner = new Builder();
                content(inner);
                byte[] bytes = inner.ToArray();
                U8(type); U8(0); U16((ushort)bytes.Length); Raw(bytes);
            }
            internal byte[] ToArray() => mStream.ToArray();
        }
    }
}
