// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: DIMSE command sets (PS3.7 §E.1, §9.3, §10.3) and the request/response messages.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace FellowOakDicom.Network
{
    // A command set: group 0000 elements by element number, values as encoded in Implicit VR Little Endian.
    internal sealed class DimseCommand
    {
        internal const ushort AffectedSOPClassUID = 0x0002, RequestedSOPClassUID = 0x0003, CommandField = 0x0100, MessageID = 0x0110,
            MessageIDBeingRespondedTo = 0x0120, MoveDestination = 0x0600, Priority = 0x0700, CommandDataSetType = 0x0800, Status = 0x0900,
            ErrorComment = 0x0902, AffectedSOPInstanceUID = 0x1000, RequestedSOPInstanceUID = 0x1001, EventTypeID = 0x1002, ActionTypeID = 0x1008,
            Remaining = 0x1020, Completed = 0x1021, Failed = 0x1022, Warning = 0x1023;
        internal const ushort NoDataSet = 0x0101;

        private readonly SortedDictionary<ushort, byte[]> mItems = new SortedDictionary<ushort, byte[]>();

        internal bool Has(ushort element) => mItems.ContainsKey(element);

        internal ushort GetUShort(ushort element, ushort defaultValue = 0) =>
            mItems.TryGetValue(element, out byte[] v) && v.Length >= 2 ? BinaryPrimitives.ReadUInt16LittleEndian(v) : defaultValue;

        internal void SetUShort(ushort element, ushort value)
        {
            var v = new byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(v, value);
            mItems[element] = v;
        }

        internal string GetString(ushort element) =>
            mItems.TryGetValue(element, out byte[] v) ? Encoding.ASCII.GetString(v).Trim('\0', ' ') : null;

        // UI values are padded with NUL, the others (AE, LO) with a space, to even length (PS3.5 §6.2).
        internal void SetString(ushort element, string value, bool isUid)
        {
            if (value == null) { mItems.Remove(element); return; }
            byte[] b = Encoding.ASCII.GetBytes(value);
            if (b.Length % 2 == 1) { Array.Resize(ref b, b.Length + 1); b[b.Length - 1] = isUid ? (byte)0 : (byte)' '; }
            mItems[element] = b;
        }

        internal DicomUID GetUid(ushort element)
        {
            string v = GetString(element);
            return string.IsNullOrEmpty(v) ? null : DicomUID.Parse(v);
        }

        internal byte[] Encode()
        {
            var body = new MemoryStream();
            foreach (KeyValuePair<ushort, byte[]> item in mItems)
            {
                if (item.Key == 0x0000) continue;
                WriteElement(body, item.Key, item.Value);
            }
            var ms = new MemoryStream();
            var length = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)body.Length);
            WriteElement(ms, 0x0000, length);
            body.WriteTo(ms);
            return ms.ToArray();
        }

        private static void WriteElement(Stream s, ushort element, byte[] value)
        {
            var head = new byte[8];
            BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(2), element);
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(4), (uint)value.Length);
            s.Write(head, 0, 8);
            s.Write(value, 0, value.Length);
        }

        internal static DimseCommand Decode(byte[] b)
        {
            var c = new DimseCommand();
            int p = 0;
            while (p + 8 <= b.Length)
            {
                ushort group = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p));
                ushort element = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p + 2));
                int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p + 4));
                if (len < 0 || p + 8 + len > b.Length) throw new DicomNetworkException("Malformed command set");
                if (group == 0x0000) c.mItems[element] = b.AsSpan(p + 8, len).ToArray();
                p += 8 + len;
            }
            return c;
        }
    }

    internal enum DicomCommandField : ushort
    {
        CStoreRequest = 0x0001, CGetRequest = 0x0010, CFindRequest = 0x0020, CMoveRequest = 0x0021, CEchoRequest = 0x0030,
        NEventReportRequest = 0x0100, NActionRequest = 0x0130, CCancelRequest = 0x0FFF
    }

    public abstract class DicomMessage
    {
        internal readonly DimseCommand Command;
        internal byte PresentationContextId;

        internal DicomMessage(DimseCommand command) => Command = command;

        internal DicomMessage(DicomCommandField field)
        {
            Command = new DimseCommand();
            Command.SetUShort(DimseCommand.CommandField, (ushort)field);
        }

        internal ushort CommandFieldValue => Command.GetUShort(DimseCommand.CommandField);

        public DicomDataset Dataset { get; set; }

        public DicomUID SOPClassUID
        {
            get => Command.GetUid(DimseCommand.AffectedSOPClassUID) ?? Command.GetUid(DimseCommand.RequestedSOPClassUID);
            set => Command.SetString(this is DicomNActionRequest ? DimseCommand.RequestedSOPClassUID : DimseCommand.AffectedSOPClassUID, value?.UID, true);
        }

        public override string ToString() => $"{GetType().Name} [{SOPClassUID?.Name}]";
    }

    public abstract class DicomRequest : DicomMessage
    {
        internal readonly TaskCompletionSource<bool> Completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal DicomRequest(DimseCommand command) : base(command) { }

        internal DicomRequest(DicomCommandField field, DicomUID sopClass, DicomPriority priority) : base(field)
        {
            SOPClassUID = sopClass;
            if (field != DicomCommandField.CEchoRequest && field != DicomCommandField.NActionRequest && field != DicomCommandField.NEventReportRequest)
                Priority = priority;
        }

        internal ushort MessageID
        {
            get => Command.GetUShort(DimseCommand.MessageID);
            set => Command.SetUShort(DimseCommand.MessageID, value);
        }

        internal DicomPriority Priority
        {
            get => (DicomPriority)Command.GetUShort(DimseCommand.Priority);
            set => Command.SetUShort(DimseCommand.Priority, (ushort)value);
        }

        internal abstract DicomResponse CreateResponse(DimseCommand command);

        internal abstract void PostResponse(DicomResponse response);
    }

    public abstract class DicomResponse : DicomMessage
    {
        internal DicomResponse(DimseCommand command) : base(command) { }

        internal DicomResponse(DicomRequest request, DicomStatus status) : base(new DimseCommand())
        {
            Command.SetUShort(DimseCommand.CommandField, (ushort)(request.CommandFieldValue | 0x8000));
            Command.SetString(DimseCommand.AffectedSOPClassUID, request.SOPClassUID?.UID, true);
            Command.SetUShort(DimseCommand.MessageIDBeingRespondedTo, request.MessageID);
            if (request is DicomCStoreRequest || request is DicomNActionRequest || request is DicomNEventReportRequest)
                Command.SetString(DimseCommand.AffectedSOPInstanceUID,
                    request.Command.GetString(DimseCommand.AffectedSOPInstanceUID) ?? request.Command.GetString(DimseCommand.RequestedSOPInstanceUID), true);
            PresentationContextId = request.PresentationContextId;
            Status = status;
        }

        public DicomStatus Status
        {
            get => DicomStatus.Lookup(Command.GetUShort(DimseCommand.Status));
            set => Command.SetUShort(DimseCommand.Status, value.Code);
        }
    }

    // Sub-operation counts of C-MOVE and C-GET responses (PS3.7 §9.3.3.2, §9.3.4.2).
    public abstract class DicomRetrieveResponse : DicomResponse
    {
        internal DicomRetrieveResponse(DimseCommand command) : base(command) { }
        internal DicomRetrieveResponse(DicomRequest request, DicomStatus status) : base(request, status) { }

        public int Remaining { get => Command.GetUShort(DimseCommand.Remaining); set => Command.SetUShort(DimseCommand.Remaining, (ushort)value); }
        public int Completed { get => Command.GetUShort(DimseCommand.Completed); set => Command.SetUShort(DimseCommand.Completed, (ushort)value); }
        public int Failures { get => Command.GetUShort(DimseCommand.Failed); set => Command.SetUShort(DimseCommand.Failed, (ushort)value); }
        public int Warnings { get => Command.GetUShort(DimseCommand.Warning); set => Command.SetUShort(DimseCommand.Warning, (ushort)value); }
    }

    public sealed class DicomCEchoRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCEchoRequest request, DicomCEchoResponse response);

        public DicomCEchoRequest() : base(DicomCommandField.CEchoRequest, DicomUID.Verification, DicomPriority.Medium) { }
        internal DicomCEchoRequest(DimseCommand command) : base(command) { }

        public ResponseDelegate OnResponseReceived { get; set; }
        internal override DicomResponse CreateResponse(DimseCommand command) => new DicomCEchoResponse(command);
        internal override void PostResponse(DicomResponse response) => OnResponseReceived?.Invoke(this, (DicomCEchoResponse)response);
    }

    public sealed class DicomCEchoResponse : DicomResponse
    {
        public DicomCEchoResponse(DicomCEchoRequest request, DicomStatus status) : base(request, status) { }
        internal DicomCEchoResponse(DimseCommand command) : base(command) { }
    }

    public sealed class DicomCStoreRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCStoreRequest request, DicomCStoreResponse response);

        private readonly string mSourcePath;

        public DicomCStoreRequest(string fileName, DicomPriority priority = DicomPriority.Medium)
            : this(DicomFile.Open(fileName), priority) => mSourcePath = fileName;

        public DicomCStoreRequest(DicomFile file, DicomPriority priority = DicomPriority.Medium)
            : base(DicomCommandField.CStoreRequest, null, priority)
        {
            File = file;
            Dataset = file.Dataset;
            SOPClassUID = Uid(file.Dataset, DicomTag.SOPClassUID) ?? file.FileMetaInfo?.MediaStorageSOPClassUID;
            Command.SetString(DimseCommand.AffectedSOPInstanceUID,
                (Uid(file.Dataset, DicomTag.SOPInstanceUID) ?? file.FileMetaInfo?.MediaStorageSOPInstanceUID)?.UID, true);
        }

        internal DicomCStoreRequest(DimseCommand command) : base(command) { }

        public DicomFile File { get; internal set; }
        public DicomUID SOPInstanceUID => Command.GetUid(DimseCommand.AffectedSOPInstanceUID);
        public ResponseDelegate OnResponseReceived { get; set; }

        // The transfer syntax the data set is held in, to propose it when it is not an uncompressed one.
        internal DicomTransferSyntax TransferSyntax =>
            File?.FileMetaInfo?.TransferSyntax ?? Dataset?.InternalTransferSyntax ?? DicomTransferSyntax.ExplicitVRLittleEndian;

        // The data set as sent: the file's own bytes when the syntax is the file's, otherwise encoded anew.
        internal byte[] GetDataBytes(DicomTransferSyntax syntax)
        {
            if (mSourcePath != null && syntax == TransferSyntax)
            {
                byte[] raw = Part10.ReadDataSetBytes(System.IO.File.ReadAllBytes(mSourcePath));
                if (raw != null) return raw;
            }
            return FellowOakDicom.IO.DicomDatasetCodec.Encode(Dataset, syntax);
        }

        private static DicomUID Uid(DicomDataset ds, DicomTag tag)
        {
            string v = ds?.GetSingleValueOrDefault<string>(tag, null);
            return string.IsNullOrWhiteSpace(v) ? null : DicomUID.Parse(v);
        }

        internal override DicomResponse CreateResponse(DimseCommand command) => new DicomCStoreResponse(command);
        internal override void PostResponse(DicomResponse response) => OnResponseReceived?.Invoke(this, (DicomCStoreResponse)response);
    }

    public sealed class DicomCStoreResponse : DicomResponse
    {
        public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status) : base(request, status) { }
        internal DicomCStoreResponse(DimseCommand command) : base(command) { }
    }

    public sealed class DicomCFindRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCFindRequest request, DicomCFindResponse response);

        public DicomCFindRequest(DicomQueryRetrieveLevel level, DicomPriority priority = DicomPriority.Medium)
            : this(level == DicomQueryRetrieveLevel.Worklist ? DicomUID.ModalityWorklistInformationModelFind
                : level == DicomQueryRetrieveLevel.Patient ? DicomUID.PatientRootQueryRetrieveInformationModelFind
                : DicomUID.StudyRootQueryRetrieveInformationModelFind, level, priority) { }

        public DicomCFindRequest(DicomUID affectedSopClassUid, DicomQueryRetrieveLevel level, DicomPriority priority = DicomPriority.Medium)
            : base(DicomCommandField.CFindRequest, affectedSopClassUid, priority)
        {
            Dataset = new DicomDataset();
            if (level != DicomQueryRetrieveLevel.Worklist) Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, level.ToString().ToUpperInvariant());
        }

        internal DicomCFindRequest(DimseCommand command) : base(command) { }

        public DicomQueryRetrieveLevel Level => LevelOf(Dataset);
        public ResponseDelegate OnResponseReceived { get; set; }

        internal static DicomQueryRetrieveLevel LevelOf(DicomDataset ds)
        {
            string v = ds?.GetSingleValueOrDefault<string>(DicomTag.QueryRetrieveLevel, null)?.Trim();
            return v == null ? DicomQueryRetrieveLevel.Worklist
                : Enum.TryParse(v, true, out DicomQueryRetrieveLevel level) ? level : DicomQueryRetrieveLevel.Worklist;
        }

        internal override DicomResponse CreateResponse(DimseCommand command) => new DicomCFindResponse(command);
        internal override void PostResponse(DicomResponse response) => OnResponseReceived?.Invoke(this, (DicomCFindResponse)response);
    }

    public sealed class DicomCFindResponse : DicomResponse
    {
        public DicomCFindResponse(DicomCFindRequest request, DicomStatus status) : base(request, status) { }
        internal DicomCFindResponse(DimseCommand command) : base(command) { }
    }

    public sealed class DicomCMoveRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCMoveRequest request, DicomCMoveResponse response);

        public DicomCMoveRequest(string destinationAe, string studyInstanceUid, DicomPriority priority = DicomPriority.Medium)
            : this(destinationAe, studyInstanceUid, null, priority) { }

        public DicomCMoveRequest(string destinationAe, string studyInstanceUid, string seriesInstanceUid, DicomPriority priority = DicomPriority.Medium)
            : base(DicomCommandField.CMoveRequest, DicomUID.StudyRootQueryRetrieveInformationModelMove, priority)
        {
            DestinationAE = destinationAe;
            Dataset = RetrieveKeys(studyInstanceUid, seriesInstanceUid);
        }

        internal DicomCMoveRequest(DimseCommand command) : base(command) { }

        public string DestinationAE
        {
            get => Command.GetString(DimseCommand.MoveDestination);
            set => Command.SetString(DimseCommand.MoveDestination, value, false);
        }

        public ResponseDelegate OnResponseReceived { get; set; }

        internal static DicomDataset RetrieveKeys(string studyInstanceUid, string seriesInstanceUid)
        {
            var ds = new DicomDataset();
            ds.AddOrUpdate(DicomTag.QueryRetrieveLevel, seriesInstanceUid == null ? "STUDY" : "SERIES");
            ds.AddOrUpdate(DicomTag.StudyInstanceUID, studyInstanceUid);
            if (seriesInstanceUid != null) ds.AddOrUpdate(DicomTag.SeriesInstanceUID, seriesInstanceUid);
            return ds;
        }

        internal override DicomResponse CreateResponse(DimseCommand command) => new DicomCMoveResponse(command);
        internal override void PostResponse(DicomResponse response) => OnResponseReceived?.Invoke(this, (DicomCMoveResponse)response);
    }

    public sealed class DicomCMoveResponse : DicomRetrieveResponse
    {
        public DicomCMoveResponse(DicomCMoveRequest request, DicomStatus status) : base(request, status) { }
        internal DicomCMoveResponse(DimseCommand command) : base(command) { }
    }

    public sealed class DicomCGetRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCGetRequest request, DicomCGetResponse response);

        public DicomCGetRequest(string studyInstanceUid, DicomPriority priority = DicomPriority.Medium)
            : this(studyInstanceUid, null, priority) { }

        public DicomCGetRequest(string studyInstanceUid, string seriesInstanceUid, DicomPriority priority = DicomPriority.Medium)
            : base(DicomCommandField.CGetRequest, DicomUID.StudyRootQueryRetrieveInformationModelGet, priority)
            => Dataset = DicomCMoveRequest.RetrieveKeys(studyInstanceUid, seriesInstanceUid);

        internal DicomCGetRequest(DimseCommand command) : base(command) { }

        public ResponseDelegate OnResponseReceived { get; set; }

        internal override DicomResponse CreateResponse(DimseCommand command) => new DicomCGetResponse(command);
        internal override void PostResponse(DicomResponse response) => OnResponseReceived?.Invoke(this, (DicomCGetResponse)response);
    }

    public sealed class DicomCGetResponse : DicomRetrieveResponse
    {
        public DicomCGetResponse(DicomCGetRequest request, DicomStatus status) : base(request, status) { }
        internal DicomCGetResponse(DimseCommand command) : base(command) { }
    }

    public sealed class DicomNActionRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomNActionRequest request, DicomNActionResponse response);

        public DicomNActionRequest(DicomUID requestedClassUid, DicomUID requestedInstanceUid, ushort actionTypeId)
            : base(DicomCommandField.NActionRequest, requestedClassUid, DicomPriority.Medium)
        {
            Command.SetString(DimseCommand.RequestedSOPInstanceUID, requestedInstanceUid?.UID, true);
            ActionTypeID = actionTypeId;
        }

        internal DicomNActionRequest(DimseCommand command) : base(command) { }

        public DicomUID SOPInstanceUID => Command.GetUid(DimseCommand.RequestedSOPInstanceUID);

        public ushort ActionTypeID
        {
            get => Command.GetUShort(DimseCommand.ActionTypeID);
            set => Command.SetUShort(DimseCommand.ActionTypeID, value);
        }

        public ResponseDelegate OnResponseReceived { get; set; }
        internal override DicomResponse CreateResponse(DimseCommand command) => new DicomNActionResponse(command);
        internal override void PostResponse(DicomResponse response) => OnResponseReceived?.Invoke(this, (DicomNActionResponse)response);
    }

    public sealed class DicomNActionResponse : DicomResponse
    {
        public DicomNActionResponse(DicomNActionRequest request, DicomStatus status) : base(request, status)
            => Command.SetUShort(DimseCommand.ActionTypeID, request.ActionTypeID);

        internal DicomNActionResponse(DimseCommand command) : base(command) { }
    }

    // N-EVENT-REPORT (PS3.7 §10.1.1, §10.3.1): the SOP class and instance are the Affected ones; no priority.
    public sealed class DicomNEventReportRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomNEventReportRequest request, DicomNEventReportResponse response);

        public DicomNEventReportRequest(DicomUID requestedClassUid, DicomUID requestedInstanceUid, ushort eventTypeId)
            : base(DicomCommandField.NEventReportRequest, requestedClassUid, DicomPriority.Medium)
        {
            Command.SetString(DimseCommand.AffectedSOPInstanceUID, requestedInstanceUid?.UID, true);
            EventTypeID = eventTypeId;
        }

        internal DicomNEventReportRequest(DimseCommand command) : base(command) { }

        public DicomUID SOPInstanceUID => Command.GetUid(DimseCommand.AffectedSOPInstanceUID);

        public ushort EventTypeID
        {
            get => Command.GetUShort(DimseCommand.EventTypeID);
            set => Command.SetUShort(DimseCommand.EventTypeID, value);
        }

        public ResponseDelegate OnResponseReceived { get; set; }
        internal override DicomResponse CreateResponse(DimseCommand command) => new DicomNEventReportResponse(command);
        internal override void PostResponse(DicomResponse response) => OnResponseReceived?.Invoke(this, (DicomNEventReportResponse)response);
    }

    public sealed class DicomNEventReportResponse : DicomResponse
    {
        public DicomNEventReportResponse(DicomNEventReportRequest request, DicomStatus status) : base(request, status)
            => Command.SetUShort(DimseCommand.EventTypeID, request.EventTypeID);

        internal DicomNEventReportResponse(DimseCommand command) : base(command) { }
    }

    // The Part 10 framing (PS3.10 §7.1) around a data set received or sent as is.
    internal static class Part10
    {
        // The bytes after the file meta information, or null when the file has no preamble and meta group.
        internal static byte[] ReadDataSetBytes(byte[] b)
        {
            if (b.Length < 132 || b[128] != 'D' || b[129] != 'I' || b[130] != 'C' || b[131] != 'M') return null;
            int p = 132;
            while (p + 8 <= b.Length && BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p)) == 0x0002)
            {
                string vr = Encoding.ASCII.GetString(b, p + 4, 2);
                bool longForm = vr == "OB" || vr == "OW" || vr == "OF" || vr == "SQ" || vr == "UT" || vr == "UN" || vr == "UC" || vr == "UR"
                    || vr == "OD" || vr == "OL" || vr == "OV" || vr == "SV" || vr == "UV";
                p += longForm ? 12 + (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p + 8)) : 8 + BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p + 6));
            }
            return b.AsSpan(p).ToArray();
        }

        // Preamble, "DICM" and the meta group (explicit VR little endian) for a data set received over the network.
        internal static void WriteHeader(Stream s, string sopClassUid, string sopInstanceUid, string transferSyntaxUid, string sourceAe)
        {
            var meta = new MemoryStream();
            Element(meta, 0x0001, "OB", new byte[] { 0, 1 });
            Element(meta, 0x0002, "UI", Text(sopClassUid, 0));
            Element(meta, 0x0003, "UI", Text(sopInstanceUid, 0));
            Element(meta, 0x0010, "UI", Text(transferSyntaxUid, 0));
            Element(meta, 0x0012, "UI", Text(Pdu.ImplementationClassUid, 0));
            Element(meta, 0x0013, "SH", Text(Pdu.ImplementationVersion, (byte)' '));
            if (!string.IsNullOrWhiteSpace(sourceAe)) Element(meta, 0x0016, "AE", Text(sourceAe.Trim(), (byte)' '));
            s.Write(new byte[128], 0, 128);
            s.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
            var length = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)meta.Length);
            Element(s, 0x0000, "UL", length);
            meta.WriteTo(s);
        }

        private static byte[] Text(string v, byte pad)
        {
            byte[] b = Encoding.ASCII.GetBytes(v ?? string.Empty);
            if (b.Length % 2 == 1) { Array.Resize(ref b, b.Length + 1); b[b.Length - 1] = pad; }
            return b;
        }

        private static void Element(Stream s, ushort element, string vr, byte[] value)
        {
            bool longForm = vr == "OB";
            var head = new byte[longForm ? 12 : 8];
            BinaryPrimitives.WriteUInt16LittleEndian(head, 0x0002);
            BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(2), element);
            head[4] = (byte)vr[0]; head[5] = (byte)vr[1];
            if (longForm) BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(8), (uint)value.Length);
            else BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(6), (ushort)value.Length);
            s.Write(head, 0, head.Length);
            s.Write(value, 0, value.Length);
        }
    }
}
